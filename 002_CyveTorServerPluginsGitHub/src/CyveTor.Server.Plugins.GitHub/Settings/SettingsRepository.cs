using CyveTor.Server.Plugins.GitHub.DataAccess.Models;

namespace CyveTor.Server.Plugins.GitHub.Settings;

/// <summary>A repository of the settings form; all are chosen until some are.</summary>
public record SettingsRepository(int Id, string FullName, bool IsChecked)
{
    public static SettingsRepository CreateFromRepo(Repository repository) => new(repository.Id, repository.FullName, true);
}
