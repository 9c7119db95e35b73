/*
 * A language as a culture name paired with its native display name.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record LanguageModel(string ShortName, string LongName);
