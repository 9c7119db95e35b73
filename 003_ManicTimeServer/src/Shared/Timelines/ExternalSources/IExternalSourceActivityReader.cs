namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>
/// A plug-in's reader of an outside source whose activities a timeline shows (the timeline's <see cref="Timeline.Source"/>
/// names it): the activities from <c>from</c> to <c>to</c>, local times of a user <c>timezoneOffset</c> from UTC.
/// </summary>
public interface IExternalSourceActivityReader
{
    string SourceName { get; }

    Task<ExternalSourceActivities> GetActivitiesAsync(Timeline timeline, DateTime from, DateTime to, TimeSpan timezoneOffset, CancellationToken cancellationToken);
}
