/*
 * Holds one user's annual leave allowance in days for a given year, together with an optional
 * carry-over, a nullable timestamp and the time of the last update in UTC.
 */
using System.Text.Json.Serialization;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
///     Every user has one instance of this per year
/// </summary>
public record AnnualLeave( //
    int Id,
    int UserId,
    int Year,
    int Days,
    AnnualLeaveCarryOver? CarryOver,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime )
{
    /// <summary>
    /// Starts the record with Id 0 and no Timestamp, and stamps UpdatedUtcTime with the current UTC
    /// time.
    /// </summary>
    public static AnnualLeave CreateNew( //
        int userId,
        int year,
        int days,
        AnnualLeaveCarryOver? carryOver )
        => new(
            0,
            userId,
            year,
            days,
            carryOver,
            null,
            DateTime.UtcNow );
}
