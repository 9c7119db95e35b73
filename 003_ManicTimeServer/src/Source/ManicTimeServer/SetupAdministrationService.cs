/*
 * Lists the usernames of server administrators during setup. It reads the administrator ids from
 * the server role database, loads those users from the user database, and keeps only the users
 * that match the current authentication mode. Both databases come from the setup service provider,
 * and the settings snapshot decides the mode.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Setup;

public class SetupAdministrationService
{
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;
    private readonly SettingsFileUpdater           _settingsFileUpdater;

    public SetupAdministrationService(ISetupDatabaseServiceProvider setupDatabaseServiceProvider, SettingsFileUpdater settingsFileUpdater)
    {
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
        _settingsFileUpdater = settingsFileUpdater;
    }

    public async Task<string[]> GetAdministratorsAsync(CancellationToken cancellationToken)
    {
        // These are the member ids of the Administrator role on the server-wide resource, and they
        // restrict the user query below.
        var administratorsIds = await _setupDatabaseServiceProvider
          .GetRequiredService<ServerRoleDatabase>()
          .GetServerRoleMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), CancellationToken.None)
          .ConfigureAwait(false);

        var administrators = await _setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
          .GetAsync(UserDatabaseQuery.All.WithUserIds(administratorsIds), cancellationToken)
          .ConfigureAwait(false);

        // Windows users are kept only when the configured authentication type is missing or
        // "Windows" and the process runs on Windows. Otherwise ManicTime users are kept; for
        // example, "Windows" on Linux keeps ManicTime users. The snapshot is read again for each
        // user.
        var administratorsOfCurrentType = administrators.Where(
            a => _settingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type") is null or "Windows" &&
                 OperatingSystem.IsWindows()
              ? a.UserType == "Windows"
              : a.UserType == "ManicTime"
        );

        return administratorsOfCurrentType.Select(a => a.Username).ToArray();
    }
}
