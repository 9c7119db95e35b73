/*
 * Counts the work days of a year's leaves, splitting them into carried-over and regular annual
 * days.
 */
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;

public record AnnualLeaveTaken(int Days, int CarryOverDays)
{
    public static AnnualLeaveTaken Create(int year, int? carryOverLeaveDays, DateOnly? carryOverLeaveExpirationDate, IEnumerable<Interval<DateOnly>> leavesTaken, IReadOnlySet<DateOnly> workFreeDays)
    {
        // The expiration date must fall in the year being counted.
        if (carryOverLeaveExpirationDate is not null && carryOverLeaveExpirationDate.Value.Year != year)
            throw new ArgumentException($"Invalid carry over leave expiration date '{carryOverLeaveExpirationDate}' for year {year}");

        var yearInterval = Interval.Create(new DateOnly(year, 1,1), new DateOnly(year, 12, 31));

        // Carry-over applies only when both a day count and an expiration date are given, covering
        // January 1 through that date.
        var carryOverLeaveInterval = carryOverLeaveDays is null || carryOverLeaveExpirationDate is null ? 
            null :
            Interval.Create(new DateOnly(year, 1, 1), carryOverLeaveExpirationDate.Value);

        int totalAnnualDays = 0, totalCarryOverDays = 0;

        // Leaves are clipped to the year, and OfType drops any null intersection, so leaves
        // outside the year are skipped.
        foreach (var leaveInYear in leavesTaken.Select(l => l.Intersect(yearInterval)).OfType<Interval<DateOnly>>())
        {
            // Carry-over is used up in the order the leaves are listed. For example, with 3
            // carry-over days expiring March 31, a 5-work-day March leave uses 3 carry-over and 2
            // regular days, and later leaves use none.
            int usedCarryOverDays =
            carryOverLeaveInterval switch
            {
                not null when totalCarryOverDays != carryOverLeaveDays => Math.Min(carryOverLeaveDays!.Value - totalCarryOverDays, leaveInYear.Intersect(carryOverLeaveInterval).WorkDays(workFreeDays)),
                _ => 0,
            };

            int leaveDays = leaveInYear.WorkDays(workFreeDays) - usedCarryOverDays;


            totalAnnualDays += leaveDays;
            totalCarryOverDays += usedCarryOverDays;
        }

        return new AnnualLeaveTaken(totalAnnualDays, totalCarryOverDays);
    }
}
