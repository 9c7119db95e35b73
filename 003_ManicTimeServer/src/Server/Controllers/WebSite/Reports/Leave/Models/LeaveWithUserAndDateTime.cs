/*
 * Report row for one leave, built from the stored leave, its user, its translated leave type, an
 * approver id and a working-day count that is computed elsewhere.
 */
using System;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.TranslationServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveWithUserAndDateTime(System.Int32 Id, LeaveUserModel User, LeaveTypeModel LeaveType, System.DateOnly From, System.DateOnly To, System.Nullable<LeaveApprovalStatus> Approved, System.Nullable<System.Int32> ApproverId, System.String Timestamp, System.Int32 NoOfWorkingDays)
{
    public static LeaveWithUserAndDateTime Create(Server.LeaveOfAbsence.Leave leave, ServerUser user, LeaveType leaveType, int? approverId, int noOfWorkingDays, ITranslation translation)
    {
        return new LeaveWithUserAndDateTime(leave.Id, LeaveUserModel.Create(user), LeaveTypeModel.Create(leaveType, translation),
            leave.From, leave.To, leave.ApprovalStatus, approverId, leave.Timestamp.ToString(), noOfWorkingDays);
    }
}
