namespace CyveTor.Server.Plugins.GitHub.Settings;

/// <summary>The settings form as the web UI posts it, by its field ids.</summary>
public record SettingsForm(int[] RepositoryList, bool? ShowClosed, int? ClosedWithinDays, bool? Assigned, string StartingTags);
