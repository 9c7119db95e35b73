/*
 * Lists the translation languages embedded in the server assembly as JSON resources under one
 * prefix. Each file name gives a culture name, and CultureInfo supplies its native name. The list
 * is sorted by that native name.
 */
using System.Globalization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General;

/// <summary>The display languages the server has texts for: its embedded translation files.</summary>
public class LanguagesEnumerator
{
    private const string ResourcePrefix = "Oblatix.ManicTime.Server.TranslationServices.Translations.";

    public LanguageModel[] GetAllLanguages()
    {
        return typeof(LanguagesEnumerator).Assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(ResourcePrefix) && name.EndsWith(".json"))
            .Select(name => name[ResourcePrefix.Length..^".json".Length])
            .Select(shortName => new LanguageModel(shortName, CultureInfo.GetCultureInfo(shortName).NativeName))
            .OrderBy(language => language.LongName)
            .ToArray();
    }
}
