namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>The timelines view: the users, their devices and timelines, and the hour the days start at.</summary>
public record TimelinesResult(int ShiftDayStart, UserDetailsViewModel[] Users);
