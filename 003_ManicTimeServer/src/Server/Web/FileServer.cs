using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>The folder of the web UI's static files (setting web.rootDir, by default wwwroot beside the program).</summary>
public static class FileServer
{
    public static string RootDir { get; private set; }

    /// <summary>The web UI's content (its assets folder holds the logo mails show).</summary>
    public static string ContentFolder => RootDir;

    public static void Initialize(GlobalAppSettings appSettings)
    {
        RootDir = Paths.GetAbsolutePath(appSettings.GetSnapshot().Get<string>("web.rootDir") ?? Path.Combine(Paths.ApplicationDir, "wwwroot"));
    }
}
