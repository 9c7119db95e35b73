namespace Oblatix.ManicTime.Server.ErrorReports;

public interface IErrorReportService
{
    /// <summary>Logs the web UI's error and says how to send its report to the vendor.</summary>
    SendErrorReportDetails Save(string emailAddress, string comment, string errorDetails);
}
