using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.PublicServer;

/// <summary>
/// The vendor's web services: the latest server version and error reports. The setting publicServer.url names the
/// server they run on (the vendor's by default; stubs/vendor_services.py stands in for it on this machine).
/// </summary>
public static class ServiceUrls
{
    private const string DefaultPublicServerUrl = "http://services.vendor.example";

    private static string _publicServerUrl = DefaultPublicServerUrl;

    public static string ServerVersions => _publicServerUrl + "/ServerVersions";

    public static string ErrorReportService => _publicServerUrl + "/ErrorReports";

    public static void Initialize(IGlobalAppSettingsSnapshot snapshot)
    {
        _publicServerUrl = (snapshot.Get<string>("publicServer.url") ?? DefaultPublicServerUrl).TrimEnd('/');
    }
}
