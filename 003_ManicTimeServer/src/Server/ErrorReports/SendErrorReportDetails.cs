/*
 * Carries the target URL, content type and body needed to send one error report.
 */
namespace Oblatix.ManicTime.Server.ErrorReports;

public class SendErrorReportDetails
{
    public string? Url { get; set; }
    public string? ContentType { get; set; }
    public string? Content { get; set; }
}
