namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>Tagged time a timesheet counts: a tag combination's time of one user's device on one day.</summary>
public class TimeSheetActivity
{
    public DateOnly Date { get; init; }

    public string[] Tags { get; init; }

    public string User { get; init; }

    public string Device { get; init; }

    public long DurationInSeconds { get; init; }

    public string Notes { get; init; }
}
