/*
 * Reads the multitenancy switch from the global application settings.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public class MultitenancySettings : IMultitenancySettings
{
    private readonly GlobalAppSettings _appSettings;

    public MultitenancySettings(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// Takes a new settings snapshot on every read instead of caching the value.
    /// </summary>
    public bool Enabled => _appSettings.GetSnapshot().Get<bool>("multitenancy.enabled");
}
