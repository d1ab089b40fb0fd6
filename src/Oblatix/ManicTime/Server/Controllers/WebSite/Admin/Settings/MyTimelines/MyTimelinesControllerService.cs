/*
 * Merges a timeline into its owner's server tag timeline and then deletes the source timeline. The
 * caller needs Write permission. The source is looked up by key and the owner's server tag
 * timeline by owner id, and merging a timeline into itself is refused. Tags are imported in Merge
 * mode while the target is locked for update. Only after that lock is released is the source
 * locked and deleted, so the two locks are never held at the same time.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Tagging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TagImportService tagImportService,
            TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Write);

            // This lookup uses CancellationToken.None, so cancellation is honoured only from the
            // server tag lookup onward.
            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
            if (sourceTimeline is null)
            {
                // An unknown source key fails here before any lock is taken or any data changes.
                throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
            }

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);

            if (serverTagTimeline is null)
            {
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
            }

            // Comparing keys stops the server tag timeline from being merged into itself and then
            // deleted.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            {
                throw new OperationValidationException("Cannot merge same timeline!");
            }

            // Locks the target for up to ten seconds; the using block releases the lock when the
            // import finishes or throws.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Merge, cancellationToken).ConfigureAwait(false);
            }

            // The source is deleted only after the import returned; if the import throws, this
            // step never runs and the source timeline remains.
            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
