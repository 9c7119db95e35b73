namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>Which activities to read.</summary>
public abstract record GetActivitiesQuery
{
    /// <summary>The activities of the timelines that overlap [from, to) (all when not given).</summary>
    public record General : GetActivitiesQuery
    {
        public General(string[] timelineKeys, DateTime? from = null, DateTime? to = null)
        {
            TimelineKeys = timelineKeys;
            From = from;
            To = to;
        }

        public string[] TimelineKeys { get; }

        public DateTime? From { get; }

        public DateTime? To { get; }
    }
}
