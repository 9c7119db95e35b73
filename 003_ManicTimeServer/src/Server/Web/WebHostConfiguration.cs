using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>How the web host is bound (web.host.protocol, web.host.portNumber), as the web host reads it.</summary>
public class WebHostConfiguration
{
    public WebHostConfiguration(GlobalAppSettings appSettings)
    {
        var snapshot = appSettings.GetSnapshot();
        Protocol = snapshot.Get<string>("web.host.protocol") ?? "http";
        PortNumber = snapshot.Get<int?>("web.host.portNumber") ?? 8080;
    }

    public string Protocol { get; }

    public int PortNumber { get; }
}
