namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>A user whose time the caller may tag.</summary>
public record ChooseUserForTaggingViewModel(string Username, string DisplayName, string UserId);
