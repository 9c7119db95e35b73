using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

/// <summary>A time zone to choose by its IANA id; the system default has none (general.timeZoneId unset).</summary>
public record TimeZoneViewModel(string Id, string Name)
{
    public static TimeZoneViewModel SystemDefault(Translation translation) =>
        new(null, translation.Translate("administration.general.systemDefaultTimeZone").Replace("[timeZone]", TimeZoneInfo.Local.DisplayName));
}
