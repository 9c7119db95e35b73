namespace Oblatix.ManicTime.Shared.Screenshots;

public class ScreenshotStorageConfigurationService
{
    /// <summary>The screenshot storage used when settings name none.</summary>
    public static string DefaultProviderName { get; set; }
}
