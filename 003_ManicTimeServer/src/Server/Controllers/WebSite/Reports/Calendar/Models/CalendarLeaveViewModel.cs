using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>A leave in the calendar: its user, type, first and last day, work days, approver and approval.</summary>
public record CalendarLeaveViewModel(int Id, int UserId, LeaveType LeaveType, DateTime From, DateTime To, int NoOfWorkingDays, int? ApproverId, LeaveApprovalStatus Approved, string Timestamp);
