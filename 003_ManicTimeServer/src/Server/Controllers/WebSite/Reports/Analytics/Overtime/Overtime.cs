/*
 * Builds one overtime row per requested date from per-day work summaries of a single group, for
 * the overtime analytics report. CreateFromResult first keeps only the summary days that are work
 * days or have positive work time. It then walks the dates from fromDate through toDate,
 * optionally limited to certain weekdays. Each row gets its work-free-day and weekend flags, and,
 * when a summary exists for that date, summed work and expected time, their difference as
 * overtime, and averaged active start and end times. OvertimeModule registers the related
 * controller service with Autofac.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;

public class OvertimeDetailsViewModel
{
    public DateTime Date { get; set; }
    public WorkFreeDayModel? WorkFreeDay { get; set; }

    public bool IsWorkFreeDay
    {
        get { return WorkFreeDay != null; }
    }
    public bool IsWeekend { get; set; }

    /// <summary>
    /// StartTime, EndTime, WorkTime, ExpectedWorkTime and Overtime stay null for dates with no kept
    /// summary entry, and for every date when isTodayFirstDayInRange is true.
    /// </summary>
    public int? StartTime { get; set; }

    public int? EndTime { get; set; }

    public int? WorkTime { get; set; }

    public int? ExpectedWorkTime { get; set; }

    public int? Overtime { get; set; }

    public static OvertimeDetailsViewModel[] CreateFromResult(
        RangeService rangeService,
        DayOfWeek[]? daysOfWeek,
        WorkFreeDay[] workFreeDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> dayWorkSummaryMapWithUsernames,
        Date fromDate,
        Date toDate,
        bool isTodayFirstDayInRange)
    {
        // Single throws unless the map holds exactly one group, so callers must pass results for
        // one group only.
        var summaryWorkAndActiveDays = dayWorkSummaryMapWithUsernames.Single().Value
            .Where(a =>
                rangeService.IsWorkDay(a.Key)
                || a.Value.Any(c => c.WorkTime > TimeSpanSeconds.Zero))
            .ToArray();

        // A null daysOfWeek keeps every date in the range; otherwise only dates whose weekday is
        // listed are kept.
        var range = fromDate.Through(toDate).Where(a => daysOfWeek == null || daysOfWeek.Any(c => c == a.DayOfWeek))
            .ToArray();

        var result = range.Select(a =>
        {
            var viewModel = new OvertimeDetailsViewModel
            {
                Date = a.StartDateTime(),
                WorkFreeDay = WorkFreeDayModel
                    .Create(
                        workFreeDays.FirstOrDefault(@as => @as.Date == a.ToDateOnly())),
                IsWeekend = rangeService.IsWeekend(a)
            };
            // In this case every row is returned with only its date, work-free day and weekend
            // flag filled.
            if (isTodayFirstDayInRange)
            {
                return viewModel;
            }

            // Dictionary keys are unique, so this finds at most one entry for the date.
            var summaryWorkAndActiveDay =
                summaryWorkAndActiveDays.Where(by => by.Key == a.ToDateOnly()).ToArray();

            if (summaryWorkAndActiveDay.Any())
            {
                // Per-user values are summed and converted through long to int; for example, a
                // WorkTime of 30600 and an ExpectedWorkTime of 28800 give an Overtime of 1800, and
                // a shorter day gives a negative value.
                viewModel.WorkTime = summaryWorkAndActiveDay.Sum(cb => (int)(long)cb.Value.Sum(c => c.WorkTime));
                viewModel.ExpectedWorkTime = summaryWorkAndActiveDay.Sum(ct => (int)(long)ct.Value.Sum(c => c.ExpectedWorkTime));
                viewModel.Overtime = viewModel.WorkTime - viewModel.ExpectedWorkTime;
                
                var startTime = summaryWorkAndActiveDay
                    .Average(cc => (TimeSpanSeconds?)cc.Value
                        .Average(ds =>
                        {
                            if (ds.ActiveStart is null)
                            {
                                return null;
                            }
                        
                            return ds.ActiveStart.Value.ToTimeSpanSeconds();
                        }));
                
                var startTimeInt = startTime?.TotalSeconds;
                // A null average leaves StartTime null; otherwise its TotalSeconds is cast to int.
                viewModel.StartTime = startTimeInt is not null ? (int?)startTimeInt.Value : null;
                
                
                var endTime = summaryWorkAndActiveDay
                    .Average(on => (TimeSpanSeconds?)on.Value
                        .Average(or =>
                        {
                            if (or.ActiveEnd is null)
                            {
                                return null;
                            }
                        
                            return or.ActiveEnd.Value.ToTimeSpanSeconds();
                        }));

                var endTimeInt = endTime?.TotalSeconds;
                viewModel.EndTime = endTimeInt is not null ? (int?)endTimeInt.Value : null;
            }


            return viewModel;
        }).ToArray();

        return result;
    }
}

public class OvertimeModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // SingleInstance makes the container hand out one shared OvertimeControllerService for its
        // lifetime.
        builder.RegisterType<OvertimeControllerService>().SingleInstance();
    }
}
