namespace Oblatix.ManicTime.Server;

/// <summary>Reads a licence key: what it grants, or null when it is not a key of the name.</summary>
public abstract class LicenseDataProviderBase
{
    public abstract LicenseKeyInformation GetLicenseKeyInformation(string name, string key);
}
