/*
 * At startup, copies each user's legacy tag key shortcuts into the global app settings under a
 * "User" scope keyed by the owner id. It then stamps the legacy record with the current UTC time
 * and saves it, so every later start skips records that already carry a stamp. A null result from
 * the legacy store counts as nothing to migrate, and stopping does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Settings
{
	public class MigrateUserSettingsToGlobalAppSettingsService : IStartupService
	{
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly MigrateLegacyUserSettingsDatabase _userSettingsDatabase;

		public MigrateUserSettingsToGlobalAppSettingsService(GlobalAppSettings globalAppSettings, MigrateLegacyUserSettingsDatabase userSettingsDatabase)
		{
			_globalAppSettings = globalAppSettings;
			_userSettingsDatabase = userSettingsDatabase;
		}

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			var allUseSettings = await _userSettingsDatabase.GetSettingsForAllUsers(cancellationToken).ConfigureAwait(false);

			if (allUseSettings is null)
			{
				return StartupServiceStartResult.Successful;
			}

			foreach (var userSetting in allUseSettings)
			{
				if (!userSetting.MigratedUtc.HasValue)
				{
					using (var updater = await _globalAppSettings
						.GetUpdaterAsync(new[] { new SettingsScope("User", userSetting.OwnerId.ToString()) }, null, cancellationToken))
					{
						updater.SetTaggingKeyShortcuts(userSetting.TagKeyShortcuts.Select(TagShortcut.FromTagKeyShortcut).ToArray());

						// Committed before the stamp is written, so if the commit throws the
						// record stays unstamped and is tried again on the next start.
						await updater.CommitAsync(cancellationToken);
					}

					userSetting.MigratedUtc = DateTime.UtcNow;
					await _userSettingsDatabase.SaveSettings(userSetting, cancellationToken).ConfigureAwait(false);
				}
			}

			return StartupServiceStartResult.Successful;
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			return Task.FromResult(0);
		}
	}
}
