namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The store of the writable scopes (the database).</summary>
public interface ISettingsSourceUpdater
{
    DynamicSettings Get(SettingsScope scope);

    Task<DynamicSettings> LoadAsync(SettingsScope scope, CancellationToken cancellationToken);

    Task SaveAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken);
}
