/*
 * An immutable set of personal dashboard settings; a nullable field is null when its feature is
 * disabled or, for the first active date, when no activity is found.
 */
using System;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public record PersonalDashboardSettings(
        TimeOnly? RequiredStartTimeOfDay,
        TimeOnly? RequiredEndTimeOfDay,
        bool ExpectedWorkHourEnabled,
        TimeSpanSeconds? ExpectedWorkTime,
        DateOnly? FirstActiveDate,
        DayStartShift DayStartShift,
        DayOfWeek FirstDayOfWeek);
}
