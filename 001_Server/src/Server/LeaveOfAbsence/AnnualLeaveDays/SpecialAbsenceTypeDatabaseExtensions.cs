/*
 * Finds the single leave type marked as annual leave.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;

public static class LeaveTypeDatabaseExtensions
{
    public static async Task<LeaveType> GetAnnualLeaveType(this LeaveTypeDatabase leaveTypeDatabase, CancellationToken cancellationToken = default)
    {
        var allLeaveTypes = await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Single throws if no leave type, or more than one, has the AnnualLeave special type.
        return allLeaveTypes
            .Single(lt => lt.SpecialType == SpecialLeaveType.AnnualLeave);
    }
}
