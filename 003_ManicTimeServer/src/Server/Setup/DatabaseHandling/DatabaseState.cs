namespace Oblatix.ManicTime.Server.Setup.DatabaseHandling;

public enum DatabaseState
{
    /// <summary>The settings file names no database provider.</summary>
    NotConfigured,
    UpToDate,
    UpgradeNeeded,
    IncompatibleVersion
}
