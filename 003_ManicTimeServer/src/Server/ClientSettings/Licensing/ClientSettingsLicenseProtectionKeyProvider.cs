/*
 * Supplies a fixed, constant key string for license protection.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Licensing;

internal class ClientSettingsLicenseProtectionKeyProvider
{
    public string GetKey()
    {
        return "<license-protection-key>";
    }
}
