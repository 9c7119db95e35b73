/*
 * Lists the usernames of server administrators for the setup pages. It reads the member ids of the
 * server Administrator role, loads those users, and keeps only those whose user type matches the
 * active authentication mode. That means Windows users when the setting is "Windows" or absent and
 * the process runs on Windows, and ManicTime users otherwise.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Setup.Pages.Services;

public class SetupAdministrationService
{
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public SetupAdministrationService(ISetupDatabaseServiceProvider setupDatabaseServiceProvider,
        SettingsFileUpdater settingsFileUpdater)
    {
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
        _settingsFileUpdater = settingsFileUpdater;
    }

    public async Task<string[]> GetAdministratorsAsync(CancellationToken cancellationToken)
    {
        // The role lookup uses CancellationToken.None, so only the user query honours the caller's
        // token.
        var administratorIds = await _setupDatabaseServiceProvider.GetRequiredService<ServerRoleDatabase>()
            .GetServerRoleMembersAsync(
                new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId),
                CancellationToken.None).ConfigureAwait(false);

        var administrators = await _setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All.WithUserIds(administratorIds), cancellationToken).ConfigureAwait(false);
        // The settings snapshot is read inside the predicate, once per user. Example: on Linux
        // with the setting absent, only users with UserType "ManicTime" are kept.
        var filteredAdministrators = administrators.Where(u =>
            (_settingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type") is
                "Windows" or null) && OperatingSystem.IsWindows()
                ? u.UserType == "Windows"
                : u.UserType == "ManicTime");

        return filteredAdministrators.Select(u => u.Username).ToArray();
    }
}
