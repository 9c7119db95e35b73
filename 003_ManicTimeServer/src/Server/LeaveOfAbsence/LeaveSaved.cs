/*
 * Pairs a leave's before-save and after-save states, and construction fails only when both are
 * null.
 */
using System;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveSaved
{
	/// <summary>
	/// Uses the before-save id when there is one, otherwise the after-save id.
	/// </summary>
	public int Id => LeaveBeforeSave?.Id ?? LeaveAfterSave.Id;
	
	public Leave? LeaveBeforeSave { get; }
	public Leave  LeaveAfterSave  { get; }

	public LeaveSaved(Leave? leaveBeforeSave, Leave leaveAfterSave)
	{
		if (leaveBeforeSave == null && leaveAfterSave == null)
			throw new ArgumentNullException(nameof(leaveAfterSave));

		LeaveBeforeSave = leaveBeforeSave;
		LeaveAfterSave  = leaveAfterSave;
	}
}
