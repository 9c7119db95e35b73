namespace Oblatix.ManicTime.Shared;

public static class Paths
{
    public static string ApplicationDir => AppContext.BaseDirectory;

    /// <summary>Folder of the settings file and the base of relative paths; the application folder unless an installer moved it.</summary>
    public static string ApplicationSettingsDir { get; set; } = ApplicationDir;

    public static string GetAbsolutePath(string path)
    {
        return Path.GetFullPath(Path.Combine(ApplicationSettingsDir, path));
    }
}
