/*
 * Gives the web UI the signed-in user's notifications and lets it mark some of them as read. The
 * GET action loads the user's notifications, translates each one and returns them newest first.
 * The POST action forwards a list of ids from the request body. Both actions pass the user id from
 * IUserAccessor to NotificationService.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Notifications
{
    /// <summary>
    /// Requires an authenticated user, since both actions read _userAccessor.User.UserId.
    /// </summary>
    [Authorize]
    [Route("ui-api/notifications")]
    public class NotificationsController : Controller
    {
        private readonly NotificationService _notificationService;
        private readonly TranslationCache _translationCache;
        private readonly IUserAccessor _userAccessor;

        public NotificationsController(NotificationService notificationService, TranslationCache translationCache, IUserAccessor userAccessor)
        {
            _notificationService = notificationService;
            _translationCache = translationCache;
            _userAccessor = userAccessor;
        }

        [HttpGet]
        [Route("")]
        public async Task<NotificationViewModel[]> Get(CancellationToken cancellationToken)
        {
            var notifications = await _notificationService.GetAllForUserAsync(_userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
            // The translation is fetched once per request and shared by every notification mapped
            // below.
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

            // Sorting runs after mapping, on the view model's UpdatedUtcTime, so the most recently
            // updated notification comes first.
            return notifications.Select(a => NotificationViewModel.Create(a, translation)).OrderByDescending(a => a.UpdatedUtcTime).ToArray();
        }

        [HttpPost]
        [Route("markAsRead")]
        public Task MarkAsRead([FromBody] MarkAsReadNotificationsResource resource, CancellationToken cancellationToken)
        {
            // The service task is returned without awaiting, and the ids pass straight through
            // from the request body.
            return _notificationService.MarkAsReadForUser(_userAccessor.User.UserId, resource.NotificationIds, cancellationToken);
        }
    }
}
