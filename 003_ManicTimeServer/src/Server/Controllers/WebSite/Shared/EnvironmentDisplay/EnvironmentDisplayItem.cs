/*
 * Holds environment display settings as immutable objects. Each item pairs an environment id with
 * a visibility string. The settings object keeps the items together with settings for other users.
 * It is read and stored through the app-settings extension methods.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public class EnvironmentDisplayItem
{
public EnvironmentDisplayItem(string environmentId, string visibility)
{
EnvironmentId = environmentId;
Visibility = visibility;
}

public string EnvironmentId { get; }

public string Visibility { get; }
}

public class EnvironmentDisplaySettings
{
/// <summary>
/// Both arrays are stored as given, with no copy and no null check.
/// </summary>
public EnvironmentDisplaySettings(EnvironmentDisplayItem[] environments, EnvironmentDisplaySettingsForOtherUsers[] otherUsers)
{
Environments = environments;
OtherUsers = otherUsers;
}

public EnvironmentDisplayItem[] Environments { get; }

public EnvironmentDisplaySettingsForOtherUsers[] OtherUsers { get; }
}
