namespace Oblatix.ManicTime.Shared;

/// <summary>A calendar day.</summary>
public readonly record struct Date(int Year, int Month, int Day)
{
    public DateTime StartDateTime() => new(Year, Month, Day);

    public Date AddMonths(int months)
    {
        var date = StartDateTime().AddMonths(months);
        return new Date(date.Year, date.Month, date.Day);
    }

    public static Date Max(Date a, Date b) => a.StartDateTime() >= b.StartDateTime() ? a : b;

    public static Date Min(Date a, Date b) => a.StartDateTime() <= b.StartDateTime() ? a : b;
}
