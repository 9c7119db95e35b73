/*
 * Sends scheduled timesheet report emails. For each user it opens a user context scope and reads
 * the settings snapshot. For each configured report it works out the most recent due time, and
 * sends the report if that time is not in the future. Sending goes through SendTimesheetMailAsync,
 * which builds a temporary export file, mails it and deletes it. The report's reporting state is
 * then replaced and committed to settings. A failure in one report is logged and the loop moves on
 * to the next report.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public class TimesheetReportEmailSender
{
    private readonly TimesheetReportFileGenerator _timesheetReportFileGenerator;
    private readonly TimesheetMailFactory _timesheetMailFactory;
    private readonly ILogger<TimesheetReportEmailSender> _logger;
    private readonly UserContextFactory _userContextFactory;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IMailSender _mailSender;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly TranslationCache _translationCache;

    public TimesheetReportEmailSender(
        TimesheetReportFileGenerator timesheetReportFileGenerator,
        TimesheetMailFactory timesheetMailFactory,
        IMailSender mailSender,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<TimesheetReportEmailSender> logger,
        UserContextFactory userContextFactory,
        IUserContextScopeFactory userContextScopeFactory,
        TranslationCache translationCache)
    {
        _timesheetReportFileGenerator = timesheetReportFileGenerator;
        _timesheetMailFactory = timesheetMailFactory;
        _mailSender = mailSender;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
        _userContextFactory = userContextFactory;
        _userContextScopeFactory = userContextScopeFactory;
        _translationCache = translationCache;
    }

    /// <summary>
    /// Meant to be called repeatedly by a scheduler with the current UTC time; a report is sent at
    /// most once per scheduled slot because the slot is persisted after sending.
    /// </summary>
    public async Task SendScheduledReportsAsync(DateTimeSeconds utcNow, CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        foreach (var user in users)
        {
            var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);

            // All settings reads, sending and state commits for this user happen while this scope
            // is open; it is disposed before the next user is processed.
            using (_userContextScopeFactory.Create(userContext))
            {
                var settings = _globalAppSettings.GetSnapshot();

                var emailReportingStates = settings.GetEmailTimesheetReportingState();
                // ToDictionary throws if two states share an Id; this runs outside the per-report
                // try, so such input ends the whole run.
                var emailReportingStatesByIds = emailReportingStates?.ToDictionary(a => a.Id, a => a);

                var emailTimesheetReports = settings.GetEmailTimesheetReports();

                var timeZone = settings.GetTimeZoneInfoOrLocal();

                foreach (var emailTimesheetReport in emailTimesheetReports ?? Array.Empty<TimesheetEmailReportSettings>())
                {
                    try
                    {
                        var emailReportingState = emailReportingStatesByIds?.GetValueOrDefault(emailTimesheetReport.Id);
                        var schedule = Schedule.CreateFromSettings(emailTimesheetReport.Schedule);
                        // The schedule counts from the last slot that was sent, or from the
                        // report's last update time if it has never been sent.
                        var nextUtcTime = schedule.GetNextScheduledUtcTime(
                            emailReportingState?.LastReportScheduledUtcTime ?? emailTimesheetReport.UpdatedUtcTime,
                            utcNow, timeZone);
                        // Not due yet.
                        if (nextUtcTime > utcNow)
                        {
                            continue;
                        }

                        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);

                        // The report date is the slot's local date in the settings time zone; for
                        // example, 23:30 UTC in a UTC+2 zone gives the following day.
                        await SendTimesheetMailAsync(
                            emailTimesheetReport.CreateEmail(translation),
                            DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(
                                DateTime.SpecifyKind(nextUtcTime, DateTimeKind.Utc), timeZone)), cancellationToken).ConfigureAwait(false);

                        // The stored scheduled time is the slot, not utcNow, so a late run does
                        // not shift later slots.
                        emailReportingState = (emailReportingState ??
                                               new TimesheetEmailReportingState(emailTimesheetReport.Id, null, null)) with
                        {
                            LastReportScheduledUtcTime = nextUtcTime,
                            LastReportSentUtcTime = utcNow
                        };

                        // Any old entry for this Id is dropped and the new one appended. The local
                        // array is reassigned, so reports later in this loop commit on top of this
                        // change.
                        emailReportingStates = emailReportingStates?
                                .Where(a => a.Id != emailReportingState?.Id)
                                .Append(emailReportingState).ToArray()
                            ?? new[] { emailReportingState };
                        // The commit happens only after a successful send. If sending throws, no
                        // state is written and the report stays due on the next run.
                        using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
                        updater.SetEmailTimesheetReportingState(emailReportingStates);
                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // Logged and swallowed so one broken report or schedule does not stop the
                        // others.
                        _logger.LogError(e, e.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Also usable on its own. Today anchors the report's date range, and the mail is stamped with
    /// the current clock time.
    /// </summary>
    public async Task SendTimesheetMailAsync(TimesheetEmail timesheetEmail, DateOnly today, CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();

        // The date range type turns today into the concrete interval that the file and the mail
        // cover.
        var interval = timesheetEmail.Timesheet.DateRangeType.GetInterval(settings, today);

        // A null file name means no attachment is built; the mail is still sent.
        var fileName = await _timesheetReportFileGenerator.CreateTempReportFile(timesheetEmail.Timesheet, interval,
                timesheetEmail.Email.AttachmentType, cancellationToken);
        try
        {
            // Text exports are sent as plain text and every other export type as generic binary.
            // The shown name keeps the temp file's extension.
            var attachment = fileName is not null ? new Attachment
            {
                FileName = fileName,
                ContentType = timesheetEmail.Email.AttachmentType == ExportType.Text ? "text/plain" : "application/octet-stream",
                Name = "Timesheet report" + Path.GetExtension(fileName)
            } : null;
            var mail = await _timesheetMailFactory.Create(timesheetEmail.Email.Recipients, timesheetEmail.Name,
                    timesheetEmail.Timesheet.DateRangeType, attachment, interval, Clock.DateTimeUtcNow(),
                    cancellationToken);
            await _mailSender.SendAsync(mail, isAutomated: true, cancellationToken);
        }
        finally
        {
            // Runs even when mail creation or sending fails, so the temporary file is not left
            // behind.
            if (fileName is not null && File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }
    }
}
