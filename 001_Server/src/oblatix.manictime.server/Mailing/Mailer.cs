/*
 * Builds and sends HTML emails: scheduled weekly, monthly and annual reports, on-demand reports,
 * test mails and password-set mails. On the scheduled path, SendMailsAsync runs
 * SendMailsForTenantAsync once per tenant. That method checks CanSend, reads the active time
 * range, and has GenerateMailMessagesWithMailReportAsync pick the due periods for each configured
 * report through the ShouldSend* checks. It renders the mails through GenerateMailMessages and
 * CreateMail and sends those whose time of day has passed. It then stamps the matching
 * EmailReportState objects and commits them back to settings. Settings are read as snapshots from
 * GlobalAppSettings several times per run rather than passed along.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TimeZone;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>
    /// Holds no mutable state of its own beyond the injected services; per-run state lives in
    /// locals and in the EmailReportState objects read from settings.
    /// </summary>
    public class Mailer
    {
        private readonly LastActiveTimeReport _lastActiveTimeReport;
        private readonly AnalyticsService _analyticsService;
        private readonly MailTemplateViewModelInstanceBuilder _mailTemplateViewModelBuilder;
        private readonly RazorViewToStringRenderer _viewRenderer;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly MailUrlBuilder _mailUrlBuilder;
        private readonly IUserService _userService;
        private readonly IMailSender _mailSender;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly ILogger<Mailer> _logger;
        private readonly ITenantAccessor _tenantAccessor;
        private readonly UserContextFactory _userContextFactory;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly string _imagesFolder;
        private readonly TranslationCache _translationCache;

        public Mailer(LastActiveTimeReport lastActiveTimeReport, 
          TranslationCache translationCache, 
          AnalyticsService analyticsService, 
          MailTemplateViewModelInstanceBuilder mailTemplateViewModelBuilder, 
          RazorViewToStringRenderer viewRenderer,
          RangeServiceProvider rangeServiceProvider,
          MailUrlBuilder mailUrlBuilder, 
          IUserService userService, 
          IMailSender mailSender, 
          GlobalAppSettings globalAppSettings, 
          IUserDatabase userDatabase, 
          IMultitenancySettings multitenancySettings, 
          ILogger<Mailer> logger,
          ITenantAccessor tenantAccessor, 
          UserContextFactory userContextFactory, 
          IUserContextScopeFactory userContextScopeFactory)
        {
            _lastActiveTimeReport = lastActiveTimeReport;
            _analyticsService = analyticsService;
            _mailTemplateViewModelBuilder = mailTemplateViewModelBuilder;
            _viewRenderer = viewRenderer;
            _rangeServiceProvider = rangeServiceProvider;
            _mailUrlBuilder = mailUrlBuilder;
            _userService = userService;
            _mailSender = mailSender;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _logger = logger;
            _tenantAccessor = tenantAccessor;
            _userContextFactory = userContextFactory;
            _userContextScopeFactory = userContextScopeFactory;
            _translationCache = translationCache;
            // Resolved once at construction; the logo attachment below points at a file in this
            // folder.
            _imagesFolder = Path.Combine(FileServer.ContentFolder,"assets");
        }
        
        /// <summary>
        /// Yields a single inline PNG logo with content id "logo", so rendered report HTML can
        /// refer to it by that id. Being an iterator, it creates a new Attachment each time it is
        /// enumerated.
        /// </summary>
        private IEnumerable<Attachment> GetAttachments()
        {
            yield return new Attachment
            {
                ContentId = "logo", 
                ContentType = MediaTypes.ImagePng,
                FileName = Path.Combine(_imagesFolder, "logo64-with-border.png"), 
                IsInline = true
            };
        }
        
        /// <summary>
        /// Runs the last-active-time report grouped by day and returns the earliest FirstActiveTime
        /// and the latest LastActiveTime across all rows. It returns null when the report is empty.
        /// The ShouldSend* checks treat null as "has data", so a missing range never blocks a mail.
        /// </summary>
        private async Task<Tuple<Date, Date>> GetActiveTimeRangeAsync(CancellationToken cancellationToken)
        {
            var types = _analyticsService.GetActiveTimeReportGroupTypes();
            var reportQuery = await _analyticsService.CreateReportQueryAsync(types, cancellationToken: cancellationToken).ConfigureAwait(false);
            var lastActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.Day, reportQuery);
            var result = await _lastActiveTimeReport.GetAsync(lastActiveTimeQuery, cancellationToken).ConfigureAwait(false);
            if (result == null || result.Length == 0)
            {
                return null;
            }

            // Rows may lack either value, so each side is filtered separately; the two arrays can
            // differ in length.
            var firstActiveTime = result.Where(x => x.FirstActiveTime.HasValue).Select(x => x.FirstActiveTime.Value).ToArray();
            var lastActiveTime = result.Where(x => x.LastActiveTime.HasValue).Select(x => x.LastActiveTime.Value).ToArray();
            
            // If no row has a first time, or no row has a last time, there is no usable range and
            // null is returned, the same as an empty report.
            if (!firstActiveTime.Any() || !lastActiveTime.Any())
            {
                return null;
            }

            return Tuple.Create(new Date(firstActiveTime.Min()), new Date(lastActiveTime.Max()));
        }

        /// <summary>
        /// Due when yearly is selected, the report was never sent or was last sent in an earlier
        /// calendar year, and recorded activity reaches back into last year or before, so there is
        /// a finished year to report on.
        /// </summary>
        private bool ShouldSendAnnualMail(EmailReportState emailState, bool IsYearlySelected, Tuple<Date, Date> activeTimeRange, DateOnly today)
        {
            if (!IsYearlySelected)
            {
                return false;
            }
            // Only the year is compared: last sent in year Y-1 with today in year Y gives true;
            // last sent earlier in year Y gives false until the next year.
            var shouldSend = !emailState.YearlyLastSent.HasValue || emailState.YearlyLastSent.Value.Year < today.Year;

            var lastYear = today.Year - 1; 
            // With activity starting in year Y and today in year Y, lastYear is Y-1 and nothing is
            // sent yet; activity starting in Y-1 allows it.
            var containsData = activeTimeRange == null || activeTimeRange.Item1.Year <= lastYear;
            
            return containsData && shouldSend;
        }

        /// <summary>
        /// Due when monthly is selected, the last send fell in an earlier month than today, and
        /// activity began before the current month.
        /// </summary>
        private bool ShouldSendMonthlyMail(EmailReportState reportState, bool isMonthlySelected, Tuple<Date, Date> activeTimeRange, DateOnly today)
        {
            if (!isMonthlySelected)
            {
                return false;
            }
            
            // Comparing month starts rather than dates means any send in the current month blocks
            // another, and the first run in a new month qualifies.
            var shouldSend = !reportState.MonthlyLastSent.HasValue ||
                             DateOnly.FromDateTime(reportState.MonthlyLastSent.Value).MonthStart() < today.MonthStart();

            // Activity that only begins in the current month gives false, because there is no
            // completed month to report.
            var containsData = activeTimeRange == null || activeTimeRange.Item1.ToDateOnly() < today.MonthStart();
            
            return containsData && shouldSend;
        }

        /// <summary>
        /// Due when weekly is selected, a new week has started since the last send, and activity
        /// began before the current week.
        /// </summary>
        private bool ShouldSendWeeklyMail(EmailReportState reportState, bool isWeeklySelected, Tuple<Date, Date> activeTimeRange, DayOfWeek firstDayOfWeek, DateOnly today)
        {
            if (!isWeeklySelected)
            {
                return false;
            }
            // The && binds tighter than ||, so a never-sent report is always due. Otherwise, with
            // Monday as first day, a last send on one Monday and today the next Monday gives a
            // later week start and is due. Today on Friday of the same week gives equal week
            // starts and is not due. The year check also rejects a today that lies in an earlier
            // year than the last send.
            var shouldSend = !reportState.WeeklyLastSent.HasValue || today.WeekStart(firstDayOfWeek) > DateOnly.FromDateTime(reportState.WeeklyLastSent.Value).WeekStart(firstDayOfWeek) &&
                                                               !(today.Year < reportState.WeeklyLastSent.Value.Year);

            // Activity from an earlier year is enough on its own; otherwise the week start of the
            // first activity must precede the current week start.
            var containsData = activeTimeRange == null || (activeTimeRange.Item1.Year < today.Year || activeTimeRange.Item1.ToDateOnly().WeekStart(firstDayOfWeek) < today.WeekStart(firstDayOfWeek)); 
            
            return containsData && shouldSend;
        }
        
        /// <summary>
        /// Renders the view named by the view model into HTML and wraps it in exactly one Mail
        /// carrying the logo attachment; callers iterate the array even though it has one element.
        /// </summary>
        private Mail[] GenerateMailMessages(string fromMailAddress, string fromMail, string[] recipients, IMailTemplateViewModel mailTemplateViewModel)
        {
            var htmlContent = _viewRenderer.RenderViewToString(mailTemplateViewModel.TemplateName, mailTemplateViewModel);
            return new[]
            {
                CreateMail(fromMailAddress, fromMail, recipients, mailTemplateViewModel.Subject, htmlContent, GetAttachments())
            };
        }

        /// <summary>
        /// Assembles a Mail from sender, recipients, subject, rendered HTML and attachments, adding
        /// each recipient and attachment in order.
        /// </summary>
        private Mail CreateMail(string fromMailAddress, string fromMail, string[] recipients, string subject, string htmlContent,
          IEnumerable<Attachment> attachments)
        {
            // When no display name is configured, the sender address doubles as its display name.
            var mail = new Mail
            {
                From = new MailAddress(fromMailAddress, string.IsNullOrEmpty(fromMail) ? fromMailAddress : fromMail)
            };
            recipients.Each(r => mail.To.Add(new MailAddress(r)));
            mail.Subject = subject;
            mail.HtmlContent = htmlContent;

            attachments.Each(a => mail.Attachments.Add(a));

            return mail;
        }

        /// <summary>
        /// Gates the scheduled run. Nothing is sent in demo mode, without email settings, with no
        /// email reports configured, or on a day the range service marks as work-free.
        /// </summary>
        private bool CanSend(RangeService rangeService, DateOnly today)
        {
            var settings = _globalAppSettings.GetSnapshot();
            if (settings.DemoEnabled())
            {
                return false;
            }
            if(settings.GetEmail() == null)
            {
                return false;
            }
            if (!settings.GetEmailReportingReports().Any())
            {
                return false;
            }
            if (rangeService.IsWorkFreeDay(today.ToDate()))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Entry point of the scheduled run. With multitenancy each user in the user database is
        /// treated as a tenant. Otherwise a single pass runs in the current context.
        /// </summary>
        public async Task SendMailsAsync(CancellationToken cancellationToken)
        {
            if (_multitenancySettings.Enabled)
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                foreach (var user in users)
                {
                    // A user context is built per user and entered as a scope before anything else
                    // runs, so the settings and tenant read below belong to that user.
                    var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
                    using (_userContextScopeFactory.Create(userContext))
                    {
                        // The range service is created inside the scope so its work-free days are
                        // those of the current tenant.
                        var rangeService = _rangeServiceProvider.Create();
                        // SendMailsForTenantAsync logs and swallows its own exceptions, so a
                        // failing tenant does not stop the loop over the remaining users.
                        await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                var rangeService = _rangeServiceProvider.Create();
                await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// Sends the due scheduled mails for the current tenant and records when each report type
        /// was last sent. Any exception is logged and nothing is committed if it occurs before the
        /// commit.
        /// </summary>
        private async Task SendMailsForTenantAsync(RangeService rangeService, CancellationToken cancellationToken)
        {
            try
            {
                var settingsSnapshot = _globalAppSettings.GetSnapshot();
                
                // Today is taken in the configured time zone, falling back to local time, so
                // work-free days and period boundaries follow that zone.
                if (!CanSend(rangeService, settingsSnapshot.GetTimeZoneInfoOrLocal().Today()))
                {
                    return;
                }
                
                // Kept as a separate list so updated states can be swapped in and the whole set
                // written back.
                var states = settingsSnapshot.GetEmailReportingStateReports().ToList();
                
                var activeTimeRange = await GetActiveTimeRangeAsync(cancellationToken).ConfigureAwait(false);
                
                var atLeastOnelastSavedChanged = false;
                
                // All due mails are built before any is sent; each tuple holds the mail, its
                // report, its state and its report type for the bookkeeping below.
                var mmWithMailReport = await GenerateMailMessagesWithMailReportAsync(activeTimeRange, cancellationToken).ConfigureAwait(false);
                
                var statesWithSameId = new Dictionary<string, EmailReportState>();
                
                foreach (var mm in mmWithMailReport)
                {
                    // The report's configured send time; seconds are dropped, so a time of
                    // 08:30:45 becomes the threshold 08:30:00 and a run at 08:30:10 sends. Mails
                    // not yet due leave their state untouched and are generated again on the next
                    // run.
                    var time = mm.Item2.TimeOfDay;
                    if (settingsSnapshot.GetTimeZoneInfoOrLocal().Now().TimeOfDay >= new TimeSpan(time.Hours, time.Minutes, 0))
                    {
                        try
                        {
                            await _mailSender.SendAsync(mm.Item1, false, cancellationToken).ConfigureAwait(false);
                        }
                        catch (MailSendException exception)
                        {
                            // When nobody received the mail, the state is not stamped, so the next
                            // run tries again. If at least one recipient got it, execution falls
                            // through and it is marked sent, so those recipients are not mailed
                            // twice.
                            _logger.LogError(exception, $"Error sending mail for tenant '{_tenantAccessor.Tenant.UserId}'.");
                            if (!exception.SuccessfullySentTo.Any())
                            {
                                continue;
                            }
                        }

                        // Keeps one state object per report Id, so when several report types go
                        // out for the same report, each stamp lands on the same instance.
                        statesWithSameId.TryAdd(mm.Item3.Id, mm.Item3);
                        
                        // Stamps the field for this report type with the current time in the
                        // configured zone; the ShouldSend* checks compare against it on later
                        // runs.
                        SetMailReportSettingLastSavedDate(statesWithSameId[mm.Item3.Id], mm.Item4, settingsSnapshot.GetTimeZoneInfoOrLocal().Now());

                        atLeastOnelastSavedChanged = true;
                    }
                }
                
                if (atLeastOnelastSavedChanged)
                {
                    var updatedModifiedStates = statesWithSameId.Values;

                    // Each changed state replaces the entry with the same Id in the list read at
                    // the start; SingleOrDefault throws if that list holds two entries with one
                    // Id.
                    var toModify = updatedModifiedStates.Select((state) => states.SingleOrDefault(x => x.Id == state.Id)).ToList();
                    states.RemoveRange(toModify);
                    states.AddRange(updatedModifiedStates);
                    
                    // With multitenancy the tenant's own updater is used; otherwise settings are
                    // written at global scope.
                    var updater = _multitenancySettings.Enabled 
                      ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false) 
                      : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
                    using (updater)
                    {
                        updater.SetEmailReportingStateReports(states.ToArray());
                        // The commit ignores the run's cancellation token, so cancelling after
                        // mails went out does not drop the record of them being sent.
                        await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches everything for this tenant, including failures while generating
                // messages, so one bad report prevents all mails for the tenant in this run.
                _logger.LogError(e, $"Error sending mails for tenant '{_tenantAccessor.Tenant.UserId}'.");
            }
        }
        
        /// <summary>
        /// Builds every due scheduled mail for the current tenant and returns it together with its
        /// report, state and report type. The translation is fetched once and shared by all
        /// reports.
        /// </summary>
        private async Task<Tuple<Mail, EmailReport, EmailReportState, MailReportType>[]> GenerateMailMessagesWithMailReportAsync(Tuple<Date,Date> activeTimeRange, CancellationToken cancellationToken)
        {
            var allMailMessages = new List<Tuple<Mail, EmailReport, EmailReportState, MailReportType>>();
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            var firstDayOfWeek = settingsSnapshot.GetGeneralFirstDayOfWeek();
            var emailUsername = settingsSnapshot.GetEmailFromDisplayName();
            var emailReports = settingsSnapshot.GetEmailReportingReports();
            var emailStates = settingsSnapshot.GetEmailReportingStateReports();
            var timeZone = settingsSnapshot.GetTimeZoneInfoOrLocal();

            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

            foreach (var emailReport in emailReports)
            {
                // Pairs each report with its state by Id: null when no state exists, and an
                // exception when two states share the Id.
                var emailStateWithSameId = emailStates.SingleOrDefault(x => x.Id == emailReport.Id);
                
                // Due checks use today in the configured zone, while the view model below is built
                // for the current time in that zone.
                var reportsTypes = GetReportTypes(emailStateWithSameId, emailReport, activeTimeRange, firstDayOfWeek, timeZone.Today());

                foreach (var rt in reportsTypes)
                {
                    var mailReportInstance = 
                            await _mailTemplateViewModelBuilder.BuildAsync(timeZone.Now(), 
                              rt,
                              emailReport.TeamId.GetValueOrDefault() == 0 ? null : emailReport.TeamId, 
                              false, 
                              emailReport.Subject,
                              translation, 
                              cancellationToken).ConfigureAwait(false);
                    
                    // Each report's recipient list goes into one mail, so all recipients of a
                    // report share a single message.
                    var mm = GenerateMailMessages(settingsSnapshot.GetFromMailAddressFromSettings(),
                      emailUsername,
                      emailReport.Recipients,
                      mailReportInstance);

                    // Despite the variable name, these are bookkeeping tuples that pair each
                    // message with the data needed to stamp its state after sending.
                    var recipients = mm.Select(mailMessage => Tuple.Create(mailMessage, emailReport, emailStateWithSameId, rt));
                    allMailMessages.AddRange(recipients);
                }
            }

            return allMailMessages.ToArray();
        }

        /// <summary>
        /// Collects every period due for one report, in the order annual, monthly, weekly; one run
        /// can yield all three, for example on a day that starts a new year, month and week.
        /// </summary>
        private MailReportType[] GetReportTypes(EmailReportState mailReportState, EmailReport mailReport, Tuple<Date, Date> activeTimeRange, DayOfWeek firstDayOfWeek, DateOnly today)
        {
            var reportTypes = new List<MailReportType>();
            
            if (this.ShouldSendAnnualMail(mailReportState, mailReport.IsYearlySelected, activeTimeRange, today))
            {
                reportTypes.Add(MailReportType.Annual);
            }
            if (this.ShouldSendMonthlyMail(mailReportState, mailReport.IsMonthlySelected, activeTimeRange, today))
            {
                reportTypes.Add(MailReportType.Monthly);
            }
            if (this.ShouldSendWeeklyMail(mailReportState, mailReport.IsWeeklySelected, activeTimeRange, firstDayOfWeek, today))
            {
                reportTypes.Add(MailReportType.Weekly);
            }

            return reportTypes.ToArray();
        }

        /// <summary>
        /// Sends report mails on demand for the given types. Nothing is stamped in the report
        /// states, and exceptions from building or sending propagate to the caller.
        /// </summary>
        public async Task SendMailAsync(DateTime currentDate, string recipients, int? teamId, bool forceCurrentPeriod, string subjectTemplate, CancellationToken cancellationToken, params MailReportType[] reportTypes)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var fromDisplayName = snapshot.GetEmailFromDisplayName();

            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

            foreach (var reportType in reportTypes)
            {
                var mailReportInstance = await _mailTemplateViewModelBuilder.BuildAsync(currentDate, reportType, teamId, forceCurrentPeriod, subjectTemplate, translation, cancellationToken).ConfigureAwait(false);
                // Recipients arrive as one newline-separated string and are split on "\n" only.
                var mailMessages = GenerateMailMessages(snapshot.GetFromMailAddressFromSettings(), fromDisplayName, recipients.Split("\n"), mailReportInstance);
                foreach (var mm in mailMessages)
                {
                    // Passes true where the scheduled path passes false to the sender.
                    await _mailSender.SendAsync(mm, true, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Sends a test mail to newline-separated recipients. The subject comes from the
        /// translation entry for the test subject key, which yields the default value when that key
        /// is missing.
        /// </summary>
        public async Task SendTestMailAsync(string recipients, CancellationToken cancellationToken)
        {
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
            var mailReportInstance = new MailTestTemplateViewModel
            {
                ServerUrl = _mailUrlBuilder.GetServerUrlAsync(), 
                Subject = translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject"),
                Translation = translation
            };
            
            var mailMessages = GenerateMailMessages(_globalAppSettings.GetSnapshot().GetFromMailAddressFromSettings(), _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(), recipients.Split("\n"), mailReportInstance);
            foreach (var mm in mailMessages)
            {
                await _mailSender.SendAsync(mm, true, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Registration mail: a create-password link built from the lock secret, with the user id
        /// given so a send failure is recorded on that user.
        /// </summary>
        public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Complete user registration", SetPasswordType.CreatePassword, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// No user id is passed, so a failure here is only logged and not recorded on any user.
        /// </summary>
        public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(null, recipient, passwordResetSecret, "ManicTime Server - Password reset", SetPasswordType.ResetPassword, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Same reset template as the forgotten-password mail, but with the user id so send
        /// failures are recorded on the user.
        /// </summary>
        public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Password reset", SetPasswordType.ResetPassword, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Renders the set-password template for one recipient with a link built from the secret.
        /// The mail carries no logo attachment, unlike report mails, and is then sent through the
        /// error-handling wrapper.
        /// </summary>
        private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject, SetPasswordType passwordSetMailTemplateType, CancellationToken cancellationToken)
        {
            var mailReportInstance = new MailSetPasswordTemplateViewModel
            {
                SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret), 
                Subject = subject, 
                SetPasswordType = passwordSetMailTemplateType
            };
            var htmlContent = _viewRenderer.RenderViewToString(mailReportInstance.TemplateName, mailReportInstance);
            var mail = CreateMail(_globalAppSettings.GetSnapshot().GetFromMailAddressFromSettings(),
              _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(),
              new[] { recipient }, mailReportInstance.Subject, htmlContent, null);

            await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Never throws a send failure to the caller. On success the user's mail error is cleared
        /// by setting it to null. On failure it is set to the mail's subject, which shows which
        /// mail failed. Without a user id, a failure is only logged.
        /// </summary>
        private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
        {
            try
            {
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
                if (userId != null)
                {
                    await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending activation mail");
                if (userId != null)
                {
                    await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Stamps only the last-sent field that matches the report type; any other type value
        /// changes nothing.
        /// </summary>
        private void SetMailReportSettingLastSavedDate(EmailReportState reportState, MailReportType reportType, DateTime currentDate)
        {
            switch (reportType)
            {
                case MailReportType.Weekly:
                    reportState.WeeklyLastSent = currentDate;
                    break;
                case MailReportType.Monthly:
                    reportState.MonthlyLastSent = currentDate;
                    break;
                case MailReportType.Annual:
                    reportState.YearlyLastSent = currentDate;
                    break;
            }
        }
    }
}
