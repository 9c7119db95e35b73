namespace Oblatix.ManicTime.Server.Settings;

/// <summary>What a new installation runs with until its settings files say otherwise.</summary>
public class ServerDefaultSettings
{
    public object GetDefaults()
    {
        return new
        {
            paths = new { dataDir = "Data" },
            web = new { host = new { protocol = "http", portNumber = 8080 } }
        };
    }
}
