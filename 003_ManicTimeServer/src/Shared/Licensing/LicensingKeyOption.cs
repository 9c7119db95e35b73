namespace Oblatix.ManicTime.Shared.Licensing;

/// <summary>Where a tracker's licence key comes from: as sold, or regenerated for a custom licence type.</summary>
public enum LicensingKeyOption
{
    Standard,
    CustomRegenerated
}
