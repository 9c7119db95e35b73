/*
 * Turns a translation key into a display message by looking it up in the translation's map and
 * then substituting each placeholder value into the text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Notifications
{
    public static class NotificationExtensions
    {
        public static string GetTranslatedMessageFromValues(this Translation translation, string contentTranslationKey, ReadOnlyDictionary<string, string> translationValues)
        {
            // Falls back to the key itself when the map has no entry, so an untranslated key still
            // produces visible text.
            var translatedMessage = translation.Mapper.GetValueOrDefault(contentTranslationKey) ?? contentTranslationKey;

            if (translationValues != null)
            {
                // Each pair is a plain text replace applied in turn; e.g. the pair ("{0}", "Ann")
                // turns "Hi {0}" into "Hi Ann".
                translatedMessage = translationValues.Aggregate(translatedMessage, (a, c) => a.Replace(c.Key, c.Value));
            }

            return translatedMessage;
        }
    }
}
