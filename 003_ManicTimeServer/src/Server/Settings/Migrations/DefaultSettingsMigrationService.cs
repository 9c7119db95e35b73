/*
 * Seeds default settings once, on a fresh installation, which is detected by the Document database
 * upgrade record having no starting version. In that case it opens a settings updater, enables
 * every client profile if no client settings exist at global scope, sets work-time active time to
 * both sources with all tags, and commits. Otherwise it changes nothing.
 */
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DatabaseInitialization;
using Oblatix.ManicTime.Shared.DocumentDb;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Settings.Migrations;

public class DefaultSettingsMigrationService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly DatabaseUpgrades _databaseUpgrades;
    private readonly DocumentDatabase _documentDatabase;

    public DefaultSettingsMigrationService(GlobalAppSettings globalAppSettings, DatabaseUpgrades databaseUpgrades, DocumentDatabase documentDatabase)
    {
        _globalAppSettings = globalAppSettings;
        _databaseUpgrades = databaseUpgrades;
        _documentDatabase = documentDatabase;
    }

    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        var isFreshInstallation = _databaseUpgrades.Get(_documentDatabase.ConnectionInfoKey, "Document").FromVersion == null;

        if (isFreshInstallation)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

            // The check reads the global-scope snapshot, but the profiles being enabled come from
            // the updater's own client settings.
            var clientSettings = _globalAppSettings.GetSnapshotForGlobalScope().GetClientSettings();
            if (clientSettings == null)
            {
                clientSettings = updater.GetClientSettings();

                clientSettings = clientSettings with 
                { 
                    Profiles = clientSettings.Profiles.Select(a => a with { Enabled = true }).ToArray() 
                };

                updater.SetClientSettings(clientSettings);
            }

            updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings
            {
                Source = ActiveTimeSource.Both,
                Type = ActiveTagsType.All,
                Tags = Array.Empty<string>()
            });

            // CancellationToken.None keeps the caller's token from abandoning the commit once the
            // changes are staged.
            await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
