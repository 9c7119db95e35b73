namespace Oblatix.ManicTime.Server.Mailing;

public interface IMailSender
{
    /// <summary>Sends to every recipient; throws MailSendException naming those it reached when some fail.</summary>
    Task SendAsync(Mail mail, bool isAutomated, CancellationToken cancellationToken);
}
