/*
 * Builds HTML report and account mails and hands them to the mail sender, both on a schedule and
 * on demand. SendMailsAsync runs once per tenant user when multitenancy is on, or once otherwise,
 * and each run goes through SendMailsForTenantAsync. That method checks the settings and the
 * calendar, computes the span of recorded activity, turns every configured report into annual,
 * monthly or weekly mails, sends those whose time of day has come, and writes the new last-sent
 * times back to settings. Other public methods render a single view and send it at once, without
 * touching report state.
 */
using Autofac;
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
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login;
using DateTime = System.DateTime;

namespace Oblatix.ManicTime.Server.Mailing
{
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
        private readonly TranslationCache _translationCache;
        /// <summary>
        /// Folder with the logo image for inline attachments, built once in the constructor from
        /// the content folder.
        /// </summary>
        private readonly string _imagesFolder;

        public Mailer(LastActiveTimeReport lastActiveTimeReport
            , TranslationCache translationCache
            , AnalyticsService analyticsService, MailTemplateViewModelInstanceBuilder mailTemplateViewModelBuilder
            , RazorViewToStringRenderer viewRenderer, RangeServiceProvider rangeServiceProvider, MailUrlBuilder mailUrlBuilder,
            IUserService userService, IMailSender mailSender, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, 
            IMultitenancySettings multitenancySettings, ILogger<Mailer> logger, ITenantAccessor tenantAccessor, UserContextFactory userContextFactory,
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
            _imagesFolder = Path.Combine(FileServer.ContentFolder, "assets");

        }

        /// <summary>
        /// Every report and test mail gets the same single inline PNG with content id "logo", so
        /// the HTML body can show it in place rather than as a separate file. Password-set mails do
        /// not use this.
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
        /// Returns the earliest first-active date and the latest last-active date across all groups
        /// of the last-active-time report. It returns null when the report has no groups, or when
        /// no group has a first or a last time. Callers treat null as "activity unknown" and do not
        /// hold back any mail for it.
        /// </summary>
        private async Task<Tuple<Date, Date>?> GetActiveTimeRangeAsync(CancellationToken cancellationToken)
        {
            var reportGroupTypes = _analyticsService.GetActiveTimeReportGroupTypes();
            var reportQuery = await _analyticsService.CreateReportQueryAsync(reportGroupTypes, null, null, cancellationToken, isMailing: true)
                .ConfigureAwait(false);

            var getActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.None, reportQuery);
            var activeTimeGroups = await _lastActiveTimeReport.GetAsync(getActiveTimeQuery, cancellationToken)
                .ConfigureAwait(false);

            if (activeTimeGroups == null || activeTimeGroups.Length == 0)
                return null;

            var firstActiveTimesRange = activeTimeGroups
                .Where(a => a.FirstActiveTime != null)
                .Select(a => a.FirstActiveTime!.Value)
                .ToArray();
            
            var lastActiveTimesRange = activeTimeGroups
                .Where(a => a.LastActiveTime != null)
                .Select(a => a.LastActiveTime!.Value)
                .ToArray();

            // The two ends are taken from separate groups. The range exists only when at least one
            // first time and at least one last time are present.
            if (!firstActiveTimesRange.Any() || !lastActiveTimesRange.Any())
                return null;

            var activeTimeRange = Tuple.Create(new Date(firstActiveTimesRange.Min()),
                new Date(lastActiveTimesRange.Max()));

            return activeTimeRange;
        }

        /// <summary>
        /// An annual mail is due when yearly reports are selected, it was not already sent this
        /// calendar year, and activity started no later than last year. For example, with today in
        /// year Y and the first activity in Y-1, Y-1 &lt;= Y-1 holds and the mail goes out. If
        /// activity first appears in Y, it waits.
        /// </summary>
        private bool ShouldSendAnnualMail(EmailReportState reportState, bool reportSettingsSelected,
            Tuple<Date, Date>? activeTimeRange, DateOnly today)
        {
            if (!reportSettingsSelected)
                return false;

            // Only the year is compared, so any send earlier in the current year blocks a second
            // one until the year changes.
            var yearNotSent = reportState.YearlyLastSent == null || reportState.YearlyLastSent.Value.Year < today.Year;

            var lastActiveYear = today.Year - 1;
            
            var thereWasLastYearWork = activeTimeRange == null || activeTimeRange.Item1.Year <= lastActiveYear;
            
            var shouldSendAnnualMail = thereWasLastYearWork && yearNotSent;

            return shouldSendAnnualMail;
        }

        /// <summary>
        /// A monthly mail is due when monthly reports are selected, the last send fell in an
        /// earlier month, and activity began before the start of the current month.
        /// </summary>
        private bool ShouldSendMonthlyMail(EmailReportState reportState, bool reportSettingsSelected, Tuple<Date, Date>? activeTimeRange, DateOnly today)
        {
            if (!reportSettingsSelected)
                return false;

            // Comparing month starts rather than raw dates means one send anywhere in the current
            // month counts as sent for the whole month.
            var monthNotSent = reportState.MonthlyLastSent == null ||
                               DateOnly.FromDateTime(reportState.MonthlyLastSent.Value).MonthStart() < today.MonthStart();
            
            // If activity first appears on or after the first of this month, there is no completed
            // month to report yet.
            var thereWasLastMonthWork = activeTimeRange == null || activeTimeRange.Item1.ToDateOnly() < today.MonthStart();
            
            var shouldSendMonthlyMail = thereWasLastMonthWork && monthNotSent;

            return shouldSendMonthlyMail;
        }

        /// <summary>
        /// A weekly mail is due when weekly reports are selected, the current week (starting on
        /// weekStartsOn) is later than the week of the last send, and activity began before this
        /// week. For example, with weeks starting Monday, a send on last Tuesday maps to last
        /// Monday. Today, a Monday, maps to a later week start, so the mail is due again.
        /// </summary>
        private bool ShouldSendWeeklyMail(EmailReportState reportState, bool reportSettingsSelected, Tuple<Date, Date>? activeTimeRange, 
            DayOfWeek weekStartsOn, DateOnly today)
        {
            if (!reportSettingsSelected)
                return false;
                    
            var weekNotSent = reportState.WeeklyLastSent == null ||
                              (today.WeekStart(weekStartsOn) >
                               DateOnly.FromDateTime(reportState.WeeklyLastSent.Value).WeekStart(weekStartsOn) &&
                              today.Year >= reportState.WeeklyLastSent.Value.Year);
            
            // Activity that started in an earlier year always counts as prior work. Otherwise the
            // week start of the first activity must come before the current week start.
            var thereWasLastWeekWork = activeTimeRange == null || activeTimeRange.Item1.Year < today.Year || activeTimeRange.Item1.ToDateOnly()
                .WeekStart(weekStartsOn) < today.WeekStart(weekStartsOn);
            
            var shouldSendWeeklyMail = thereWasLastWeekWork && weekNotSent;

            return shouldSendWeeklyMail;
        }

        /// <summary>
        /// Renders the view model's template to HTML and wraps it in one mail with the logo
        /// attachment. The result is an array, but it always holds exactly one mail.
        /// </summary>
        private Mail[] GenerateMailMessages(string senderAddress, string senderDisplayName, string[] recipients, IMailTemplateViewModel viewModel)
        {
            var htmlContentForBody = _viewRenderer.RenderViewToString(viewModel.TemplateName, viewModel);
            return new[] { CreateMail(senderAddress, senderDisplayName, recipients, viewModel.Subject, htmlContentForBody, GetAttachments()) };
        }

        /// <summary>
        /// The sender's display name falls back to the address when it is null or empty. Each
        /// recipient string must be a valid address, because the MailAddress constructor throws on
        /// an empty or malformed one.
        /// </summary>
        private Mail CreateMail(string senderAddress, string senderDisplayName, string[] recipients, string subject,
            string body, IEnumerable<Attachment> attachments)
        {
            var mail = new Mail
            {
                From = new System.Net.Mail.MailAddress(senderAddress, string.IsNullOrEmpty(senderDisplayName) ? senderAddress : senderDisplayName)
            };
            recipients.Each(i => { mail.To.Add(new System.Net.Mail.MailAddress(i)); });

            mail.Subject = subject;
            mail.HtmlContent = body;
            attachments.Each(r => { mail.Attachments.Add(r); });
            return mail;
        }

        /// <summary>
        /// Scheduled mail is allowed only when demo mode is off, email settings exist, at least one
        /// report is configured, and today is not a work-free day. Accepted leave is not counted as
        /// a work day here, so a day of leave blocks sending.
        /// </summary>
        private bool CanSend(RangeService rangeService, DateOnly today)
        {
            var settingsSnapshot = _globalAppSettings.GetSnapshot();

            return settingsSnapshot.DemoEnabled() == false &&
            settingsSnapshot.GetEmail() != null &&
           settingsSnapshot.GetEmailReportingReports().Any() &&
           rangeService.IsWorkFreeDay(today.ToDate(), showAcceptedLeaveOfAbsenceDaysAsWorkDays: false) == false;
        }

        /// <summary>
        /// With multitenancy on, each server user gets its own user context and scope. The range
        /// service and everything in SendMailsForTenantAsync then run while that user's context is
        /// active.
        /// </summary>
        public async Task SendMailsAsync(CancellationToken cancellationToken)
        {
            if (_multitenancySettings.Enabled)
            {
                var serverUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

                foreach (var user in serverUsers)
                {
                    var userContext = await _userContextFactory.CreateAsync(user, cancellationToken)
                        .ConfigureAwait(false);
                    
                    using (_userContextScopeFactory.Create(userContext))
                    {
                        // The range service is created inside the scope, after the user context is
                        // set, so it is built for that user.
                        var rangeService = _rangeServiceProvider.Create();
                        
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
        /// Errors thrown anywhere in a tenant's run are caught and logged at the end, so one
        /// tenant's failure does not stop the loop in SendMailsAsync. When nothing was sent, no
        /// state is written.
        /// </summary>
        private async Task SendMailsForTenantAsync(RangeService rangeService, CancellationToken cancellationToken)
        {
            try
            {
                var settingsSnapshot = _globalAppSettings.GetSnapshot();
                var timeZone = settingsSnapshot.GetTimeZoneInfoOrLocal();
                // "Today" is taken in the configured time zone, or local time if none is set. The
                // same date drives the work-free-day check and the due checks.
                if (!CanSend(rangeService, timeZone.Today()))
                {
                    return;
                }
                var emailReportStateList = settingsSnapshot.GetEmailReportingStateReports().ToList();

                var activeTimeRange = await GetActiveTimeRangeAsync(cancellationToken)
                    .ConfigureAwait(false);
                var anyMailSent = false;
                var mailReportMessageParts = await GenerateMailMessagesWithMailReportAsync(activeTimeRange, cancellationToken).ConfigureAwait(false);
                
                // Holds the state objects that had at least one successful send, keyed by report
                // id. Several report types of one report update the same entry.
                var currentEmailReportingStateList = new Dictionary<string, EmailReportState>();

                foreach (var mailReportMessage in mailReportMessageParts)
                {
                    var sendAtTimeOfDay = mailReportMessage.Item2.TimeOfDay;
                    var now = timeZone.Now();
                    // Each mail waits for its report's send time, compared to the minute, with
                    // seconds ignored. For example, for 08:30 it is skipped at 08:29:59 and sent
                    // from 08:30:00 on. A skipped mail is not marked sent, so a later run
                    // generates it again.
                    if (now.TimeOfDay < new TimeSpan(sendAtTimeOfDay.Hours, sendAtTimeOfDay.Minutes, 0))
                        continue;

                    try
                    {
                        await _mailSender.SendAsync(mailReportMessage.Item1,false, cancellationToken).ConfigureAwait(false);

                    }
                    catch (MailSendException e)
                    {
                        // When the mail reached no recipient at all, its state is left unchanged
                        // so it is retried. When some recipients got it, the code falls through
                        // and the report type is still marked sent.
                        _logger.LogError(e, $"Error sending mail for tenant '{_tenantAccessor.Tenant.UserId}'.");
                        if (!e.SuccessfullySentTo.Any())
                            continue;
                    }

                    currentEmailReportingStateList.TryAdd(mailReportMessage.Item3.Id,
                        mailReportMessage.Item3);
                    // Sets the last-sent time for this report type to the current time in the
                    // configured zone. This is the value the ShouldSend checks compare against on
                    // later runs.
                    SetMailReportSettingLastSavedDate(currentEmailReportingStateList[mailReportMessage.Item3.Id],mailReportMessage.Item4, timeZone.Now());
                    anyMailSent = true;
                }

                if (!anyMailSent)
                    return;

                // Looks up the stored entries with the same ids, so the updated states replace
                // them. States of reports that had no sends stay as they were.
                var newEmailReportStates = currentEmailReportingStateList.Values.Select(a => emailReportStateList.SingleOrDefault(c => c.Id == a.Id));
                emailReportStateList.RemoveRange(newEmailReportStates);

                emailReportStateList.AddRange(currentEmailReportingStateList.Values);
                // With multitenancy the updater from GetUpdaterAsync is used. Otherwise the state
                // is committed through the global-scope updater.
                if (_multitenancySettings.Enabled)
                {
                    using var settingsUpdater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
                    settingsUpdater.SetEmailReportingStateReports(emailReportStateList.ToArray());
                    await settingsUpdater.CommitAsync().ConfigureAwait(false);
                }
                else
                {
                    using var settingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
                    settingsUpdater.SetEmailReportingStateReports(emailReportStateList.ToArray());
                    await settingsUpdater.CommitAsync().ConfigureAwait(false);
                }
                
                
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error sending mails for tenant '{_tenantAccessor.Tenant.UserId}'.");
            }
        }

        /// <summary>
        /// For each configured report, it finds the stored state with the same id and decides which
        /// report types are due. It then builds one mail per due type, paired with its report,
        /// state and type, so the caller can check send times and record state per mail.
        /// SingleOrDefault throws if two stored states share an id.
        /// </summary>
        private async Task<Tuple<Mail, EmailReport, EmailReportState, MailReportType>[]> GenerateMailMessagesWithMailReportAsync(
           Tuple<Date, Date>? activeTimeRange,  CancellationToken cancellationToken)
        {
            var emailReportMailMessages = new List<Tuple<Mail, EmailReport, EmailReportState, MailReportType>>();

            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            var firstDayOfWeek = settingsSnapshot.GetGeneralFirstDayOfWeek();
            var senderDisplayName = settingsSnapshot.GetEmailFromDisplayName();
            var reports = settingsSnapshot.GetEmailReportingReports();
            var states = settingsSnapshot.GetEmailReportingStateReports();
            var timeZone = settingsSnapshot.GetTimeZoneInfoOrLocal();
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
                .ConfigureAwait(false);
            foreach (var emailReport in reports)
            {
                var emailStateWithSameId = states.SingleOrDefault(a => a.Id == emailReport.Id);

                var reportTypes = GetReportTypes(emailStateWithSameId, emailReport, activeTimeRange, firstDayOfWeek, timeZone.Today());
                foreach (var reportType in reportTypes)
                {
                    // A team id of 0 is passed as null. The force-current-period flag is always
                    // false for scheduled mails.
                    var mailTemplateViewModel = await _mailTemplateViewModelBuilder.BuildAsync(timeZone.Now(),
                        reportType,
                        emailReport.TeamId == 0 ? null : emailReport.TeamId,
                        false,
                        emailReport.Subject, translation, cancellationToken).ConfigureAwait(false);

                    var mailMessageParts = GenerateMailMessages(settingsSnapshot.GetFromMailAddressFromSettings(),
                        senderDisplayName,
                        emailReport.Recipients,
                        mailTemplateViewModel);
                    
                    var emailReportMailTuples = mailMessageParts.Select(a =>
                        Tuple.Create(a, emailReport, emailStateWithSameId, reportType));
                    emailReportMailMessages.AddRange(emailReportMailTuples);
                }
            }

            return emailReportMailMessages.ToArray();
        }

        /// <summary>
        /// The order is annual, then monthly, then weekly. More than one type can be due on the
        /// same day, and each gives its own mail.
        /// </summary>
        private MailReportType[] GetReportTypes(EmailReportState emailState, EmailReport emailReport, Tuple<Date, Date>? activeTimeRange, DayOfWeek firstDayOfWeek, DateOnly today)
        {
            var reportTypes = new List<MailReportType>();

            if (ShouldSendAnnualMail(emailState, emailReport.IsYearlySelected, activeTimeRange, today))
            {
                reportTypes.Add(MailReportType.Annual);
            }

            if (ShouldSendMonthlyMail(emailState, emailReport.IsMonthlySelected, activeTimeRange, today))
            {
                reportTypes.Add(MailReportType.Monthly);
            }

            if (ShouldSendWeeklyMail(emailState, emailReport.IsWeeklySelected, activeTimeRange, firstDayOfWeek, today))
            {
                reportTypes.Add(MailReportType.Weekly);
            }

            return reportTypes.ToArray();
        }

        /// <summary>
        /// Sends the requested report types immediately, without schedule checks, without the
        /// work-day check and without updating last-sent state. Recipients are separated by
        /// newlines, and send errors reach the caller because nothing is caught here.
        /// </summary>
        public async Task SendMailAsync(System.DateTime currentDate, string recipients, int? teamId,
            bool forceCurrentPeriod, string subjectTemplate, CancellationToken cancellationToken, params MailReportType[] reportTypes)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var fromDisplayName = snapshot.GetEmailFromDisplayName();
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
                .ConfigureAwait(false);
            
            foreach (var reportType in reportTypes)
            {
                var mailTemplateViewModel = await _mailTemplateViewModelBuilder.BuildAsync(currentDate,
                        reportType, teamId, forceCurrentPeriod, subjectTemplate, translation,
                        cancellationToken)
                    .ConfigureAwait(false);
  
                var mailMessageParts = GenerateMailMessages(snapshot.GetFromMailAddressFromSettings(), fromDisplayName, recipients.Split("\n"),
                    mailTemplateViewModel);
                
                foreach (var mail in mailMessageParts)
                {
                   await _mailSender.SendAsync(mail,true, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Sends a mail whose subject comes from the translation key emailMessage.testEmailSubject.
        /// Recipients are newline-separated, and errors are not caught.
        /// </summary>
        public async Task SendTestMailAsync(string recipients, CancellationToken cancellationToken)
        {
            var settingsSnapshot = _globalAppSettings.GetSnapshot();

            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
                .ConfigureAwait(false);
            var viewModel = new MailTestTemplateViewModel
            {
                ServerUrl = _mailUrlBuilder.GetServerUrlAsync(),
                Subject = translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject"),
                Translation = translation
            };

            var mailMessageParts = GenerateMailMessages(settingsSnapshot.GetFromMailAddressFromSettings(), settingsSnapshot.GetEmailFromDisplayName(),
                recipients.Split("\n"), viewModel);

            foreach (var mail in mailMessageParts)
            {
                await _mailSender.SendAsync(mail,true, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Activation uses the create-password template, and both reset paths use the reset
        /// template. Only the forgotten-password path passes no user id, so it does not record mail
        /// errors on a user.
        /// </summary>
        public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Complete user registration",
                SetPasswordType.CreatePassword,
                cancellationToken).ConfigureAwait(false);            
        }

        public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(null, recipient, passwordResetSecret, "ManicTime Server - Password reset",
                SetPasswordType.ResetPassword,
                cancellationToken).ConfigureAwait(false);
        }

        public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Password reset",
                SetPasswordType.ResetPassword,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Renders its own view instead of calling GenerateMailMessages, and passes no attachments,
        /// so this mail has no inline logo. The secret is turned into the set-password URL by
        /// MailUrlBuilder.
        /// </summary>
        private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject,
            SetPasswordType passwordSetMailTemplateType,
            CancellationToken cancellationToken)
        {
            var viewModel = new MailSetPasswordTemplateViewModel
            {
                SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret),
                Subject = subject,
                SetPasswordType = passwordSetMailTemplateType
            };

            var htmlContent = _viewRenderer.RenderViewToString(viewModel.TemplateName, viewModel);
            var mail = CreateMail(_globalAppSettings.GetSnapshot().GetFromMailAddressFromSettings(),
                _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(), new[] { recipient },
                viewModel.Subject, htmlContent, null);
            await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Send failures are logged and not rethrown. For a known user, a successful send clears
        /// the stored mail error, and a failure stores the mail's subject as that error.
        /// </summary>
        private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
        {
            try
            {
                await _mailSender.SendAsync(mail,true, cancellationToken).ConfigureAwait(false);
                if (userId != null)
                    await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error sending activation mail");
                if (userId != null)
                    await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Records the send time in the field that matches the report type. Any other type leaves
        /// the state unchanged.
        /// </summary>
        private void SetMailReportSettingLastSavedDate(EmailReportState emailReport, MailReportType reportType, DateTime dateTime)
        {
            switch (reportType)
            {
                case MailReportType.Weekly:
                    emailReport.WeeklyLastSent = dateTime;
                    break;
                case MailReportType.Monthly:
                    emailReport.MonthlyLastSent = dateTime;
                    break;
                case MailReportType.Annual:
                    emailReport.YearlyLastSent = dateTime;
                    break;
            }
        }
    }
}
