namespace Oblatix.ManicTime.Server;

/// <summary>What a licence key grants.</summary>
public record LicenseKeyInformation(bool HasExpired, DateOnly? FreeUpgradeExpirationDate, int? Quantity);
