/*
 * Request body carrying the ids of the notifications to mark as read.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Notifications
{
    public record MarkAsReadNotificationsResource(int[] NotificationIds);
}
