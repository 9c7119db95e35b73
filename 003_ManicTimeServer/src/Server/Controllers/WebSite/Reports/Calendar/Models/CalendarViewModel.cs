namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>The calendar of a date range: its leaves, its users, and each of its days.</summary>
public record CalendarViewModel(CalendarLeaveViewModel[] Leaves, CalendarUserViewModel[] Users, CalendarDateInfo[] Dates);
