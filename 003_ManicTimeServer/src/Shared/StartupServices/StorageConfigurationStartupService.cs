namespace Oblatix.ManicTime.Shared.StartupServices;

public class StorageConfigurationStartupService
{
    /// <summary>The database provider used when settings name none.</summary>
    public static string DefaultProviderName { get; set; }
}
