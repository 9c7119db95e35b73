/*
 * Bundles what a work report needs for one date range: the day-start shift, default and per-owner
 * expected daily work time, the active-time source, work-free days, leaves and leave types.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Time;
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkSettingsByUserIdParameters(
	int[] UserIds,
	DateOnly From,
	DateOnly To,
	DayStartShift DayStartShift,
	TimeSpanSeconds ExpectedWorkDayWorktime,
	IReadOnlyDictionary<int, TimeSpanSeconds> CustomExpectedWorkDayWorktimes,
	ActiveTimeSource ActiveTimeSource,
	WorkFreeDay[] WorkFreeDays,
	Leave[] Leaves,
	LeaveType[] LeaveTypes
);
