/*
 * Expands one leave into per-day report rows, limited to an optional reporting window, and flags
 * each day as work-free and/or weekend.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeavesByDate(System.DateTime Date, System.Boolean IsWorkFreeDay, System.Boolean IsWeekend, System.String DisplayName, LeaveTypeModel Type, System.Int32 LeaveId, System.Nullable<LeaveApprovalStatus> LeaveApproved)
{
    public static LeavesByDate[] CreateFromResult(LeaveWithUserAndDateTimeModel leave, RangeService rangeService, System.Nullable<Oblatix.ManicTime.Shared.Date> fromDate, System.Nullable<Oblatix.ManicTime.Shared.Date> toDate)
    {
        // Clips the leave to the window. A null bound keeps the leave's own edge, otherwise
        // Date.Max or Date.Min picks between the leave edge and the bound. For example, a leave
        // from the 3rd to the 10th with fromDate the 5th and no toDate yields days 5 through 10.
        var dates = rangeService.GetAllDays(fromDate is null ? leave.From.ToDate() : Oblatix.ManicTime.Shared.Date.Max(leave.From.ToDate(), fromDate.Value),
            toDate is null ? leave.To.ToDate() : Oblatix.ManicTime.Shared.Date.Min(leave.To.ToDate(), toDate.Value), false);

        // Every row repeats the leave's display name, type, id and approval status, so rows differ
        // only in date and day flags.
        return dates.Select(a =>
            new LeavesByDate(a, rangeService.IsWorkFreeDay(a, true), rangeService.IsWeekend(a),
                leave.User.DisplayName, leave.LeaveType, leave.Id, leave.Approved)).ToArray();
    }
}
