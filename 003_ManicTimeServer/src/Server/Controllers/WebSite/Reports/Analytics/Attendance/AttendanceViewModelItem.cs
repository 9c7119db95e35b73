/*
 * Builds one attendance row per group of day-work summaries for a date range. Each row counts
 * active workdays, inactive workdays, active days outside the workday list and workdays on leave.
 * Leave data is loaded first through the leave service, unless grouping is by team member for more
 * than one user; in that case the leave list stays empty and the leave count is 0. For team or
 * user grouping, groups that appear only in the leave data are appended as extra rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public class AttendanceViewModelItem
{
    public string GroupId { get; set; }
    public string GroupName { get; set; }
    public int ActiveWorkdayCount { get; set; }
    public int AbsentWorkdayCount { get; set; }
    public int ActiveWorkFreeDayCount { get; set; }
    public int LeaveWorkdaysCount { get; set; }
    public int TotalWorkdayCount { get; set; }
        
    public static async Task<AttendanceViewModelItem[]> CreateFromResult(
        Date fromDate,
        Date toDate,
        int? teamId,
        string[] userIds,
        int currentUserId,
        GroupByUnit groupByUnit,
        LeaveControllerService leaveControllerService,
        DateTime[] workDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries
    )
    {                
        // A null userIds array makes this comparison false, so a null array is handled the same as
        // several users.
        var isSingleUser = userIds?.Length == 1;            
        var leavesByUsers = Array.Empty<LeaveByGroup>();
        if(groupByUnit != GroupByUnit.TeamMember || isSingleUser)
        {
            leavesByUsers = 
                await leaveControllerService
                    .CreateDataForAttendanceDetailsAsync(teamId,
                        userIds,
                        currentUserId,
                        fromDate.ToDateOnly(),
                        toDate.ToDateOnly(),
                        groupByUnit)
                    .ConfigureAwait(false);
        }

        var result = groupedDayWorkSummaries.Select(a =>
        {
            // The leave entry is looked up for each group key. A null result counts as no leave
            // days in the counts below.
            var leaveByGroup = leaveControllerService.GetLeavesByGroup(leavesByUsers, isSingleUser, groupByUnit, a.Key.GroupId);

            // A summary day counts as a workday only if its date is in workDays.
            var activeWorkDays = a.Value.Where(x => workDays.Contains(x.Key.ToDateTime()));                    
            // An entry with zero active time on a workday counts as absent.
            var absentWorkDays = activeWorkDays
                .SelectMany(x => x.Value.Where(c => c.ActiveTime == TimeSpanSeconds.Zero))
                .Select(s => s.Date.ToDateTime()).ToArray();
            // Except also removes duplicate dates, so ActiveWorkdayCount counts distinct active
            // workdays that are not leave days. For example, activity on 3 workdays, one of which
            // is a leave day, gives 2. Under User grouping, AbsentWorkdayCount keeps leave dates;
            // otherwise it drops them in the same way.
            var viewModelItem= new AttendanceViewModelItem
            {
                GroupId = a.Key.GroupId,
                GroupName = a.Key.Name,
                ActiveWorkdayCount = activeWorkDays
                    .SelectMany(t => t.Value.Where(c => c.ActiveTime > TimeSpanSeconds.Zero))
                    .Select(x => x.Date.ToDateTime())
                    .Except(leaveByGroup?.LeaveWorkDays ?? Array.Empty<DateTime>())
                    .ToArray().Length,
#pragma warning disable IDE0072
                AbsentWorkdayCount = groupByUnit switch
                {
                    GroupByUnit.User => absentWorkDays.Length,
                    _ => absentWorkDays.Except(leaveByGroup?.LeaveWorkDays ?? Array.Empty<DateTime>()).ToArray().Length
                },
#pragma warning restore IDE0072
                ActiveWorkFreeDayCount = a.Value
                    .Where(y => !workDays.Contains(y.Key.ToDateTime()))
                    .SelectMany(@as =>
                        @as.Value.Where(c => c.ActiveTime > TimeSpanSeconds.Zero)).Count(),
                LeaveWorkdaysCount = groupByUnit == GroupByUnit.TeamMember && !isSingleUser ? 0 : leaveByGroup?.LeaveWorkDays?.Length ?? 0,
                TotalWorkdayCount = workDays.Length,
            };

            return viewModelItem;
        });

        //If GroupBy other then "Team member"
        if (groupByUnit is GroupByUnit.Team or GroupByUnit.User)
        {
            // A group id may contain ';'. In that case only the part before the first ';' is
            // compared with leave group ids, so "12;5" gives "12".
            var userIdsFromActiveDaysResult = groupedDayWorkSummaries
                .Select(a => 
                    a.Key.GroupId.Contains(';') ? a.Key.GroupId.Split(';').First() : a.Key.GroupId).ToArray();
            // Leave groups with no matching summary group still get a row so their leave days
            // appear, with every activity count set to zero.
            var leaveDays = leavesByUsers
                .Where(a => !userIdsFromActiveDaysResult.Contains(a.GroupId))
                .Select(a => new AttendanceViewModelItem
                {
                    GroupId = a.GroupId,
                    GroupName = a.DisplayName,
                    ActiveWorkdayCount = 0,
                    AbsentWorkdayCount = 0,
                    ActiveWorkFreeDayCount = 0,
                    LeaveWorkdaysCount = groupByUnit == GroupByUnit.TeamMember && !isSingleUser ? -1 : a.LeaveWorkDays?.Length ?? 0,
                    TotalWorkdayCount = workDays.Length
                });
            // Concat keeps the query deferred, so the summary rows are built only when ToArray
            // runs at the return.
            result = result.Concat(leaveDays);
        }

        return result.ToArray();
    }
}
