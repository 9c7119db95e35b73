namespace Oblatix.ManicTime.Server;

/// <summary>The stored licence as the web site shows it.</summary>
public record WebSiteLicense(LicenseInformation Type, LicenseKeyInformation LicenseKey);
