namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>The server's licence: as entered (Input) and what it grants (Data).</summary>
public record License(LicenseInput Input, LicenseKeyInformation Data);
