using Oblatix.ManicTime.Shared.TranslationServices;

namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>The texts of a language by key ("setup.initializingDb").</summary>
public class Translation : ITranslation
{
    public Translation(string language, IReadOnlyDictionary<string, string> mapper)
    {
        Language = language;
        Mapper = mapper;
    }

    public string Language { get; }

    public IReadOnlyDictionary<string, string> Mapper { get; }

    public string Translate(string key) => Mapper.GetValueOrDefault(key) ?? key;
}
