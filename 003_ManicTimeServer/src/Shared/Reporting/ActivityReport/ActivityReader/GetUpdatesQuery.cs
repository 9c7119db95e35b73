namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// What changed in a timeline after <see cref="LastChange"/> up to <see cref="CurrentChange"/> (all its changes when the
/// last change is of another change log); of the activities only those that overlap [From, To) when <see cref="OnlyInRange"/>.
/// </summary>
public record GetUpdatesQuery(string TimelineKey, RandomSequence LastChange, RandomSequence? CurrentChange, DateTime From, DateTime To, bool OnlyInRange);
