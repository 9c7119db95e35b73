using System.Globalization;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

public static class SettingsScopesFactory
{
    /// <summary>A user's scopes above the global one: the user's own.</summary>
    public static SettingsScope[] Create(int userId) => new[] { new SettingsScope("User", userId.ToString(CultureInfo.InvariantCulture)) };
}
