using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The screenshots kept on local disk, one folder a user under the data folder's Screenshots.</summary>
public class ScreenshotsDiagnosticsService
{
    private readonly GlobalAppSettings _appSettings;

    public ScreenshotsDiagnosticsService(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(_appSettings.GetSnapshot().DataDir(), "Screenshots", userId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
