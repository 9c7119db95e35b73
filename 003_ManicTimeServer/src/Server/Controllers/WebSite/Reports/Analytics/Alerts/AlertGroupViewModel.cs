/*
 * Builds the view model for one alert group and its per-day alert entries. Each alert kind has a
 * pair of factory methods, one for the day entries and one for the group. Each factory sets only
 * the fields its kind uses and leaves the rest null. The kind of an item or group can therefore be
 * told apart by which nullable values are present.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Alerts;

public class AlertGroupItemViewModel
{
    public DateTime Date { get; set; }

    /// <summary>
    /// The factories below fill these three nullable values one at a time. A null means the value
    /// does not apply to this item's alert kind; it does not mean zero.
    /// </summary>
    public int? StartTime { get; set; }
    public int? EndTime { get; set; }
    public int? Duration { get; set; }

    public AlertGroupItemViewModel(
        DateTime date,
        int? startTime,
        int? endTime,
        int? duration)
    {
        Date = date;
        StartTime = startTime;
        EndTime = endTime;
        Duration = duration;
    }

    public static AlertGroupItemViewModel CreateEarlyLeaveAlertItem(DateTime date, int endTime)
    {
        return new AlertGroupItemViewModel(date, null, endTime, null);
    }

    public static AlertGroupItemViewModel CreateLateArrivalAlertItem(DateTime date, int startTime)
    {
        return new AlertGroupItemViewModel(date, startTime, null, null);
    }

    public static AlertGroupItemViewModel CreateExpectedDurationAlertItem(DateTime date, int duration)
    {
        return new AlertGroupItemViewModel(date, null, null, duration);
    }

    /// <summary>
    /// An absent-workday entry carries only its date and all three values stay null, because the
    /// date itself is the alert.
    /// </summary>
    public static AlertGroupItemViewModel CreateAbsentWorkdaysAlertItem(DateTime date)
    {
        return new AlertGroupItemViewModel(date, null, null, null);
    }
}

public class AlertGroupViewModel
{
    public string GroupId { get; set; }
    public string Name { get; set; }
    public AlertGroupItemViewModel[] Alerts { get; set; }
    public int? ExpectedDuration { get; set; }
    /// <summary>
    /// The late-arrival group sets only the From bound and the early-leave group sets only the To
    /// bound. This matches how their items carry only StartTime or only EndTime.
    /// </summary>
    public int? RequiredPresenceFromInSeconds { get; set; }
    public int? RequiredPresenceToInSeconds { get; set; }

    public AlertGroupViewModel(
        string groupId,
        string name,
        AlertGroupItemViewModel[] alerts,
        int? expectedDuration,
        int? requiredPresenceFromInSeconds,
        int? requiredPresenceToInSeconds)
    {
        GroupId = groupId;
        Name = name;
        Alerts = alerts;
        ExpectedDuration = expectedDuration;
        RequiredPresenceFromInSeconds = requiredPresenceFromInSeconds;
        RequiredPresenceToInSeconds = requiredPresenceToInSeconds;
    }

    #region Factory methods

    public static AlertGroupViewModel CreateEarlyLeaveAlertGroup(
        string groupId,
        string name,
        int requiredPresenceToInSeconds,
        AlertGroupItemViewModel[] alerts
    )
    {
        return new AlertGroupViewModel(
            groupId,
            name,
            alerts,
            null,
            null,
            requiredPresenceToInSeconds);
    }

    public static AlertGroupViewModel CreateLateArrivalAlertGroup(
        string groupId,
        string name,
        int requiredPresenceFromInSeconds,
        AlertGroupItemViewModel[] alerts
    )
    {
        return new AlertGroupViewModel(
            groupId,
            name,
            alerts,
            null,
            requiredPresenceFromInSeconds,
            null);
    }
        
    public static AlertGroupViewModel CreateExpectedDurationAlertGroup(
        string groupId,
        string name,
        int expectedDuration,
        AlertGroupItemViewModel[] alerts
    )
    {
        return new AlertGroupViewModel(
            groupId,
            name,
            alerts,
            expectedDuration,
            null,
            null);
    }

    /// <summary>
    /// No threshold is passed, so all three nullable values of the group stay null, the same as for
    /// its items.
    /// </summary>
    public static AlertGroupViewModel CreateAbsentWorkdaysAlertGroup(
        string groupId,
        string name,
        AlertGroupItemViewModel[] alerts
    )
    {
        return new AlertGroupViewModel(
            groupId,
            name,
            alerts,
            null,
            null,
            null);
    }
    #endregion
}
