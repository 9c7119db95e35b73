/*
 * Builds the notification mail for one timesheet report run: it reads translations and global
 * settings, chooses the body text by whether an attachment was supplied, addresses the mail and
 * renders the body through a named HTML view. Dates and times in the text follow the configured
 * display formats and time zone.
 */
using System.Globalization;
using System.Net.Mail;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;
using Attachment = Oblatix.ManicTime.Server.Mailing.Attachment;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public class TimesheetMailFactory
{
    private readonly TranslationCache _translationCache;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly RazorViewToStringRenderer _razorViewToStringRenderer;

    public TimesheetMailFactory(
        TranslationCache translationCache,
        GlobalAppSettings globalAppSettings,
        RazorViewToStringRenderer razorViewToStringRenderer)
    {
        _translationCache = translationCache;
        _globalAppSettings = globalAppSettings;
        _razorViewToStringRenderer = razorViewToStringRenderer;
    }

    public async Task<Mail> Create(
        string[] recipients,
        string name,
        TimesheetDateRangeType dateRangeType,
        Attachment attachment,
        Interval<DateOnly> interval,
        DateTimeSeconds utcNow,
        CancellationToken cancellationToken)
    {
        var mail = new Mail();
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // Taken once and reused for the time zone, both display formats and the sender address.
        var settings = _globalAppSettings.GetSnapshot();
        var timeZone = settings.GetTimeZoneInfoOrLocal();
        var dateFormatFromSettings = settings.GetDisplayDateFormat();
        var hourFormatFromSettings = settings.GetDisplayHourFormat();
        
        string htmlContent;
        // A null attachment selects the no-report text, which states the covered date range
        // instead of the generation time.
        if (attachment == null)
        {
            // Fills {dateRange} with start and end joined by " - ", using invariant culture so
            // separators and names do not follow the server's culture.
            htmlContent = translation.Mapper.GetValueOrDefault("timesheet.noReportMailContent")
                .Replace("{dateRange}", interval.Start.ToString(dateFormatFromSettings, CultureInfo.InvariantCulture) + " - " +
                                        interval.End.ToString(dateFormatFromSettings, CultureInfo.InvariantCulture));
        }
        else
        {
            mail.Attachments.Add(attachment);
            // Converts utcNow to the configured zone for both placeholders: 14:05 UTC in a zone
            // two hours ahead reads 16:05 with the 24-hour setting and 04:05 with the twelve-hour
            // pattern hh:mm.
            htmlContent = translation.Mapper.GetValueOrDefault("timesheet.reportMailContent")
                .Replace("{date}", DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc((DateTime)utcNow, timeZone)).ToString(dateFormatFromSettings, CultureInfo.InvariantCulture))
                .Replace("{time}", TimeOnly.FromTimeSpan(TimeZoneInfo.ConvertTimeFromUtc((DateTime)utcNow, timeZone).TimeOfDay).ToString(hourFormatFromSettings == DisplayHourFormat.Twelve ? "hh:mm" : "HH:mm"));
        }

        foreach (var recipient in recipients)
        {
            // MailAddress throws for a malformed or empty entry, so one bad recipient fails the
            // whole call.
            mail.To.Add(new MailAddress(recipient));
        }
        mail.From = new MailAddress(settings.GetFromMailAddressFromSettings(), settings.GetEmailFromDisplayName());
        // Subject is the report name, the formatted date range in parentheses, then a fixed
        // product suffix.
        mail.Subject = name + " (" + DateRangeHelper.Format(dateRangeType.ToMailingDateRangeType(), interval, translation) +  ") - ManicTime";
        
        mail.HtmlContent = _razorViewToStringRenderer.RenderViewToString("TimesheetReportMailTemplate", new TimesheetReportMailTemplateViewModel(htmlContent));
        
        return mail;
    }
}
