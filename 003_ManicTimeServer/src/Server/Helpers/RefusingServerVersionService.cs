namespace Oblatix.ManicTime.Server.Helpers;

/// <summary>
/// STAND-IN for the vendor's reading of regenerated licence keys, which is not part of this repository: no key
/// reads, so a custom regenerated tracker licence is always refused.
/// </summary>
public class RefusingServerVersionService : IServerVersionService
{
    public Version GetVersion(string licenseKey, int? licenseTypeId) => null;
}
