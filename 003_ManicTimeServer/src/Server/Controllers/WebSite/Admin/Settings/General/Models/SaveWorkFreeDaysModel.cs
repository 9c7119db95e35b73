namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

/// <summary>The work-free days the administrator saves, the years entered by hand, and the country they came from.</summary>
public record SaveWorkFreeDaysModel(SaveWorkFreeDaysModel.Day[] Days, int[] ManualEntryYears, string SelectedCountryCode)
{
    public record Day(DateTime Date, string Name);
}
