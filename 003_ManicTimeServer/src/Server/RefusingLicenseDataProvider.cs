namespace Oblatix.ManicTime.Server;

/// <summary>
/// STAND-IN for the vendor's licence-key check, which is not part of this repository. It refuses every key:
/// no key is valid here, so the server runs unlicensed (one seat) or as the trial the code allows.
/// </summary>
public class RefusingLicenseDataProvider : LicenseDataProviderBase
{
    public override LicenseKeyInformation GetLicenseKeyInformation(string name, string key) => null;
}
