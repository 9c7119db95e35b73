using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.DayStartShifting;

public static class DayStartShiftingExtensions
{
    /// <summary>The hour at which the users' days start.</summary>
    public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot.Get<int>("general.dayStartShift"));
}
