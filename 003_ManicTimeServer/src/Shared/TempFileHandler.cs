using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared;

/// <summary>The folder of the server's temporary files: Temp in the data folder.</summary>
public class TempFileHandler
{
    private readonly GlobalAppSettings _appSettings;

    public TempFileHandler(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    private string TempDirectory => Path.Combine(_appSettings.GetSnapshot().DataDir(), "Temp");

    public void EnsureTempDirectoryExists() => Directory.CreateDirectory(TempDirectory);

    public string GetFullPath(string fileName) => Path.Combine(TempDirectory, fileName);
}
