/*
 * Builds a log-friendly message for an exception raised while working on a timeline. When the
 * timeline can be looked up, the message is enriched with the owner's display name, the device
 * name and the schema type name. Otherwise it falls back to just the key. Lookup failures,
 * cancellation included, are logged and swallowed, so building the message does not replace the
 * original error with a new one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server {
  public class ErrorHelper {
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;

    public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase) {
      _timelineService = timelineService;
      _userDatabase = userDatabase;
		}

    /// <summary>
    /// The exception goes in through its ToString(), so the stack trace and inner exceptions are
    /// included too.
    /// </summary>
    public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken) {
      var timelineDescriptor = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
      if (timelineDescriptor == null) {
				return $"Error on timeline {timelineKey}. {ex}";
      } else {
        (var key, var user, var device, var deviceType) = timelineDescriptor;
				return $"Error on timeline {key}, {user}, {device}, {deviceType}. {ex}";
      }
    }

    /// <summary>
    /// Tuple order is key, owner display name, device display name, schema type name. Returns null
    /// when the timeline is not found or any step throws.
    /// </summary>
    private async Task<Tuple<string, string, string, string>?> CreateTimelineAsync(string timelineKey, CancellationToken cancellationToken) {
      try {
        var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        if (timeline == null) {
          return null;
        }

        var ownerIds = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);
        // If more than one user comes back, SingleOrDefault throws; the catch turns that into
        // null, giving the key-only message.
        var owner = ownerIds.SingleOrDefault();
        return Tuple.Create(
          timelineKey, 
          owner == null ? "" : owner.DisplayName, 
          timeline.GetDeviceDisplayName(null), 
          timeline.Schema.Type.Name);

      } catch (Exception ex) {
        ApplicationLog.WriteError(ex);
        return null;
      }
    }
  }
}
