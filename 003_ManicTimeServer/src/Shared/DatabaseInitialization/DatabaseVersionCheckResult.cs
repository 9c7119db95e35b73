namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

public enum DatabaseVersionCheckResult
{
    UpToDate,
    /// <summary>Tables are missing or older than this version of the server.</summary>
    UpgradeNeeded,
    /// <summary>A newer version of the server made the tables.</summary>
    Incompatible
}
