namespace Oblatix.ManicTime.Shared.TranslationServices;

public interface ITranslation
{
    /// <summary>The text of the key, or the key when the language has no text for it.</summary>
    string Translate(string key);
}
