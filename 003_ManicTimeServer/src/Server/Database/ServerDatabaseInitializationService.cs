/*
 * Startup service that does no database work itself. StartAsync reports RestartRequiredSuccess
 * when the startup arguments set InitDb and plain Success otherwise, and StopAsync completes at
 * once.
 */
using Oblatix.ManicTime.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Database;

public class ServerDatabaseInitializationService : IStartupService
{
    private readonly ServerStartupArguments _startupArguments;

    public ServerDatabaseInitializationService(ServerStartupArguments startupArguments)
    {
        _startupArguments = startupArguments;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(_startupArguments.InitDb ? StartupServiceStartResult.RestartRequiredSuccess : StartupServiceStartResult.Success);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }
}
