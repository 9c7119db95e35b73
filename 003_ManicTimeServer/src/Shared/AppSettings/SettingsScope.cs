namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A writable layer of settings: "Global", "Tenant" with a tenant id or "User" with a user id.</summary>
public record SettingsScope(string Type, string Id)
{
    public const string GlobalType = "Global";

    public static readonly SettingsScope Global = new(GlobalType, null);
}
