/*
 * Merges a user's timeline into that user's server tag timeline and then deletes the source. The
 * source is loaded by key, and its owner's server tag timeline is looked up. Tags are then
 * imported into the target under an update lock on the target. A second update lock on the source
 * guards its deletion. The two locks are never held at once: the target lock is released before
 * the source lock is taken.
 */
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(
            ITimelineService timelineService,
            ServerTagTimelineService serverTagTimelineService,
            TagImportService tagImportService,
            TimelineLockService timelineLockService,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey,
            CancellationToken cancellationToken)
        {
            // Requires EditTimelines before any timeline is loaded.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            // This lookup is passed CancellationToken.None rather than the caller's token, so it
            // does not stop when the request is cancelled.
            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);

            if (sourceTimeline == null)
            {
                throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
            }

            var serverTagTimeline = await _serverTagTimelineService
                .GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);

            // The owner must already have a server tag timeline; if it is absent, a validation
            // error is thrown rather than not-found.
            if (serverTagTimeline == null)
            {
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
            }

            // Stops the server tag timeline from being merged into itself, which would import its
            // own tags and then delete it.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            {
                throw new OperationValidationException("Cannot merge same timeline!");
            }

            // Waiting for the lock is bounded by a ten-second timeout.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey,
                       TimeSpan.FromSeconds(10),
                       cancellationToken).ConfigureAwait(false))
            {
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline,
                        TagMode.NonServerOnly, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Deletion runs only after the import has returned; if the import throws, the source
            // timeline remains.
            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey,
                       TimeSpan.FromSeconds(10),
                       cancellationToken).ConfigureAwait(false))
            {
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
