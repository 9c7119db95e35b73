namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The periods a scheduled activity report mail covers.</summary>
public enum MailReportType
{
    Weekly,
    Monthly,
    Annual
}
