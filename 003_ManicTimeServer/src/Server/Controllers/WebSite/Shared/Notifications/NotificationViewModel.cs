/*
 * Builds the view model for a notification, translating its content key and values into text with
 * the given Translation and copying every other field unchanged.
 */
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Notifications;

public record NotificationViewModel(int Id, int UserId, string Key, string Type, string Content, string Url, bool IsNew, DateTime CreatedUtcTime, DateTime UpdatedUtcTime)
{
    public static NotificationViewModel Create(Notification notification, Translation translation)
    {
        var content = translation.GetTranslatedMessageFromValues(notification.ContentTranslationKey, notification.TranslationValues);

        return new NotificationViewModel(notification.Id, notification.UserId, notification.Key, notification.Type, content, notification.Url, notification.IsNew, notification.CreatedUtcTime, notification.UpdatedUtcTime);
    }
}
