namespace Oblatix.ManicTime.Server.Settings;

public interface IServerSettingsService
{
    /// <summary>The server settings of versions that kept them as one document; defaults when there is none.</summary>
    Task<ServerSettings> GetServerSettingsAsync(CancellationToken cancellationToken = default);
}
