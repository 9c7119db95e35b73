/*
 * Holds a count of carried-over leave days and their expiration date.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;

public record AnnualLeaveCarryOver(int Days, DateOnly ExpirationDate);
