using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>A user's devices and timelines for the day view, the hour the days start at, and whether the user has timelines on the server itself.</summary>
public class PersonalTimelinesResult
{
    public UserDetailsViewModel[] Users { get; set; }

    public DayStartShift ShiftDayStart { get; set; }

    public bool ServerTimelineExists { get; set; }
}
