namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    /// <summary>Every user is a tenant of its own (setting multitenancy.enabled).</summary>
    bool Enabled { get; }
}
