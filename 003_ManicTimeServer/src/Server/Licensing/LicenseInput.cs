namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>A licence as setup enters it: the trial, or a professional licence's name and key.</summary>
public record LicenseInput(LicenseEditionType Type, string Name, string Key)
{
    public static readonly LicenseInput Trial = new(LicenseEditionType.Trial, null, null);

    public static LicenseInput Professional(string name, string key) => new(LicenseEditionType.Professional, name, key);
}
