using System.Net.Mail;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Http.HttpRequestSending;

namespace Oblatix.ManicTime.Server.Mailing.Web;

/// <summary>
/// Sends mail through the web mailing service the setting mailing.url names, in place of SMTP: posts each mail there
/// as JSON {from {address, displayName}, to [address], subject, htmlContent, isAutomated, attachments [{name,
/// contentType, contentId, isInline, content (base64)}]}; a success status means it took the mail for every recipient.
/// </summary>
public class WebMailSender : IMailSender
{
    private static readonly JsonSerializerSettings JsonSettings = new() { ContractResolver = new CamelCasePropertyNamesContractResolver() };

    private readonly GlobalAppSettings _appSettings;
    private readonly HttpRequestSenderCache _senders;

    public WebMailSender(GlobalAppSettings appSettings, HttpRequestSenderCache senders)
    {
        _appSettings = appSettings;
        _senders = senders;
    }

    public async Task SendAsync(Mail mail, bool isAutomated, CancellationToken cancellationToken)
    {
        var content = new
        {
            From = new { mail.From.Address, mail.From.DisplayName },
            To = mail.To.Select(a => a.Address).ToArray(),
            mail.Subject,
            mail.HtmlContent,
            IsAutomated = isAutomated,
            Attachments = mail.Attachments.Select(a => new { Name = a.Name ?? Path.GetFileName(a.FileName), a.ContentType, a.ContentId, a.IsInline, Content = File.ReadAllBytes(a.FileName) })
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, _appSettings.GetSnapshot().MailingUrl())
        {
            Content = new StringContent(JsonConvert.SerializeObject(content, JsonSettings), Encoding.UTF8, MediaTypes.ApplicationJson)
        };
        using var sender = _senders.Get(null);
        using var response = await sender.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new MailSendException(new[] { new HttpRequestException($"The mailing service answered {(int)response.StatusCode} {response.ReasonPhrase}.") }, Array.Empty<MailAddress>());
    }
}
