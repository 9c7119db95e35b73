namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A saved work-free day (setting workFreeDays.days).</summary>
public class WorkFreeDaySettings
{
    public DateOnly Date { get; set; }

    public string Name { get; set; }
}
