namespace Oblatix.ManicTime.Server.Helpers;

public interface IServerVersionService
{
    /// <summary>The version a licence key of the licence type is for; null when the key does not read.</summary>
    Version GetVersion(string licenseKey, int? licenseTypeId);
}
