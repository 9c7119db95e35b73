namespace Oblatix.ManicTime.Server.WorkFreeDays;

/// <summary>A country whose public holidays the public-holiday service knows; the name may be a translation key.</summary>
public record WorkFreeDaysCountry(string Name, string CountryCode);
