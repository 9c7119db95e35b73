/*
 * Handles error reports coming from browser JavaScript. Save writes the details to the application
 * log and returns what a caller needs to send the report on: the error-report service's save URL,
 * an XML content type, and the report serialized with DataContractSerializer. The report is built
 * by SharedErrorReportFactory from a Javascript-typed Error, the optional email and comment, and a
 * client version made of "S" followed by the application version string.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ErrorReports;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.PublicServer;
using Oblatix.ManicTime.Shared.SystemInformation;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Oblatix.ManicTime.Server.ErrorReports;

public class ErrorReportService : IErrorReportService
{
    private readonly GlobalAppSettings _globalAppSettings;

    public ErrorReportService(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public SendErrorReportDetails Save(string? emailAddress, string? comment, string errorDetails)
    {
        // Logging happens before the report is built, so the error is recorded even if building or
        // serializing the report throws.
        ApplicationLog.WriteError($"Javascript error: {errorDetails}");

        return CreateErrorReportDetails(emailAddress, comment, errorDetails);
    }

    private SendErrorReportDetails CreateErrorReportDetails(string? emailAddress, string? comment, string errorDetails)
    {
        return new SendErrorReportDetails
        {
            Url = $"{ServiceUrls.ErrorReportService}/save",
            ContentType = MediaTypes.ApplicationXml,
            Content = CreateErrorContent(emailAddress, comment, errorDetails)
        };
    }

    private string CreateErrorContent(string? emailAddress, string? comment, string errorDetails)
    {
        string clientVersion = $"S{SystemInfo.Current.ApplicationVersionString}";

        var error = CreateError(errorDetails);
        // The email address and comment may be null and are passed through unchanged.
        var errorReport = SharedErrorReportFactory.Create(clientVersion, null, error, emailAddress, comment);
        string content = Serialize(errorReport);
        return content;
    }

    private string Serialize(ErrorReport errorReport)
    {
        using var stream = new MemoryStream();
        var serializer = new DataContractSerializer(typeof(ErrorReport));
        // WriteObject writes UTF-8 encoded XML into the stream.
        serializer.WriteObject(stream, errorReport);
        // ToArray copies the whole written buffer regardless of the stream position, and those
        // UTF-8 bytes are decoded back into the returned string.
        string content = new UTF8Encoding(false).GetString(stream.ToArray());
        return content;
    }

    private Error CreateError(string errorDetails)
    {
        var error = new Error
        {
            ErrorType = "Javascript",
            Message = errorDetails
        };
        return error;
    }
}
