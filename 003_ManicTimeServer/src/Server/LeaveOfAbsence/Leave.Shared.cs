/*
 * Holds one user's leave from From to To, with its type, approval state, approver and concurrency
 * data.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record Leave
(
	int Id,
	int UserId,
	int LeaveTypeId,
	DateOnly From,
	DateOnly To,
	LeaveApprovalStatus ApprovalStatus,
	int? ApproverId,
	string? ApproverNotes,
	RandomSequence Timestamp,
	DateTime UpdatedUtcTime
)
{
	/// <summary>
	/// New leaves start with id 0, no approver notes, a zero timestamp and the current UTC time.
	/// </summary>
	public static Leave CreateNew ( int userId, int leaveTypeId, DateOnly from, DateOnly to, LeaveApprovalStatus approvalStatus, int? approverId ) =>
		new( 0, userId, leaveTypeId, from, to, approvalStatus, approverId, null, RandomSequence.Zero, DateTime.UtcNow );
}
