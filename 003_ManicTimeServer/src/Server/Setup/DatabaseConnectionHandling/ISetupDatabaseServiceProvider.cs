namespace Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;

/// <summary>The server's services over the configured databases, once they are initialized.</summary>
public interface ISetupDatabaseServiceProvider : IServiceProvider
{
    bool IsInitialized { get; }
}
