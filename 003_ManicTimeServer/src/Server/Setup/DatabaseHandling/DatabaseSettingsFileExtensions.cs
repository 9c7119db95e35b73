using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Setup.DatabaseHandling;

public static class DatabaseSettingsFileExtensions
{
    private static readonly string[] Keys = { "database.provider", "database.connectionString", "reporting.database.connectionString" };

    /// <summary>Writes the provider and both connection strings of <paramref name="databaseSettings"/> to the settings file; a missing one is removed.</summary>
    public static async Task SetDatabaseAsync(this SettingsFileUpdater settingsFileUpdater, DynamicSettings databaseSettings, CancellationToken cancellationToken)
    {
        using var updater = await settingsFileUpdater.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
        foreach (var key in Keys)
            updater.Update(key, databaseSettings.Get<string>(key), UpdateOptions.RemoveIfNull);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
