namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>A user of the calendar, and whether the viewer pinned them.</summary>
public record CalendarUserViewModel(int UserId, string DisplayName, string Username, bool IsPinned);
