/*
 * Runs the default settings migration as a startup step: the constructor receives the migration
 * service, and StartAsync awaits its MigrateAsync with the caller's cancellation token before it
 * reports the service as permanently started.
 */
using Oblatix.ManicTime.Server.Settings.Migrations;
using Oblatix.ManicTime.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ClientSettings
{
    public class MigrateDefaultSettingsStartupService : IStartupService
    {
        private readonly DefaultSettingsMigrationService _migrationService;

        public MigrateDefaultSettingsStartupService(DefaultSettingsMigrationService migrationService)
        {
            _migrationService = migrationService;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // If the migration throws or is cancelled, the exception propagates and no started
            // result is returned.
            await _migrationService.MigrateAsync(cancellationToken)
                .ConfigureAwait(false);
            return StartupServiceStartResult.StartedPermanently;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(StartupServiceStartResult.StartupError);
        }
    }
}
