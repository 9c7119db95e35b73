namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Alerts;

/// <summary>An alert report: per user, the days that broke its rule. Empty when the rule's setting is off.</summary>
public class AlertViewModel
{
    public AlertType AlertType { get; set; }

    public AlertGroupViewModel[] Groups { get; set; }

    public static AlertViewModel CreateEmptyAlert(AlertType alertType) => new() { AlertType = alertType, Groups = Array.Empty<AlertGroupViewModel>() };

    public static AlertViewModel CreateEarlyLeaveAlert(AlertGroupViewModel[] groups) => Create(AlertType.EarlyLeave, groups);

    public static AlertViewModel CreateLateArrivalAlert(AlertGroupViewModel[] groups) => Create(AlertType.LateArrive, groups);

    public static AlertViewModel CreateExpectedDurationAlert(AlertGroupViewModel[] groups) => Create(AlertType.ExpectedDuration, groups);

    public static AlertViewModel CreateAbsentWorkdaysAlert(AlertGroupViewModel[] groups) => Create(AlertType.AbsentDays, groups);

    // a user without such days has no row
    private static AlertViewModel Create(AlertType alertType, AlertGroupViewModel[] groups) =>
        new() { AlertType = alertType, Groups = groups.Where(g => g.Alerts.Length > 0).ToArray() };
}
