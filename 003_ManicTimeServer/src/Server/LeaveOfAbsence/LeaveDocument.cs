/*
 * Converts between the Leave domain object and a storage record that holds its dates, approval
 * status and timestamp as strings. Create writes the dates as invariant "yyyy-MM-dd" text, the
 * status as its enum name and the timestamp through Format. CreateLeave parses them back, so a
 * round trip depends on both methods using matching formats.
 */
using System;
using System.Globalization;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record LeaveDocument(
	int Id,
	int UserId,
	int LeaveTypeId,
	string From,
	string To,
	string ApprovalStatus,
	int? ApproverId,
	string? ApproverNotes,
	string Timestamp,
	DateTime UpdatedUtcTime)
{
	public int Id { get; set; } = Id;
	public int UserId { get; set; } = UserId;
	public string Timestamp { get; set; } = Timestamp;
	public DateTime UpdatedUtcTime { get; set; } = UpdatedUtcTime;

	public Leave CreateLeave(
		Func<LeaveApprovalStatus?, LeaveApprovalStatus>? approvalStatusTransformation = null)
	{
		// Enum.TryParse also accepts numeric text, which gives that value even if no member is
		// defined for it. A parsed status can still be remapped by the transformation.
		if (Enum.TryParse<LeaveApprovalStatus>(ApprovalStatus, out var approvalStatus))
		{
			if (approvalStatusTransformation != null)
				approvalStatus = approvalStatusTransformation(approvalStatus);
		}
		else
		{
			// If the stored text does not parse, the transformation is called with null to supply
			// a status. Without a transformation, an InvalidOperationException is thrown.
			if (approvalStatusTransformation == null)
				throw new InvalidOperationException($"Could not parse approval status '{ApprovalStatus}'");
			approvalStatus = approvalStatusTransformation(null);
		}

		return new Leave(
			Id,
			UserId,
			LeaveTypeId,
			DateOnly.ParseExact(From, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
			DateOnly.ParseExact(To, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
			approvalStatus,
			ApproverId,
			ApproverNotes,
			RandomSequence.Parse(Timestamp),
			UpdatedUtcTime);
	}

	public static LeaveDocument Create(Leave leave)
		=> new(
			leave.Id,
			leave.UserId,
			leave.LeaveTypeId,
			leave.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
			leave.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
			leave.ApprovalStatus.ToString(),
			leave.ApproverId,
			leave.ApproverNotes,
			leave.Timestamp.Format(),
			leave.UpdatedUtcTime);
}
