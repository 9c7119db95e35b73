namespace Oblatix.ManicTime.Server;

/// <summary>A licence as entered: the trial, or a licence name and key.</summary>
public record LicenseInformation(LicenseEditionType Edition, string Name, string Key)
{
    public static readonly LicenseInformation Trial = new(LicenseEditionType.Trial, null, null);

    public static LicenseInformation Create(string name, string key) => new(LicenseEditionType.Professional, name, key);
}
