/*
 * Serves the ui-api/myTimelines endpoints for the user that IUserAccessor returns. Get lists only
 * the timelines that user owns. Merge and Delete first pass AssertOwnTimelineAsync, which checks
 * Write permission and ownership before the timeline services are called. A timeline that belongs
 * to someone else produces the same NotFoundException as a key that doesn't exist.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    /// <summary>
    /// The signed-in user's timelines: the list, merging one into the user's server tag timeline,
    /// and deleting one.
    /// </summary>
    [Route("ui-api/myTimelines")]
    [Authorize]
    public class MyTimelinesController(
        ITimelineService timelineService,
        ServerTagTimelineService serverTagTimelineService,
        MyTimelinesControllerService myTimelinesControllerService,
        IUserAccessor userAccessor,
        IAuthorizationTokenAccessor authorizationTokenAccessor) : Controller
    {
        [HttpGet]
        public async Task<TimelineViewModel[]> Get(CancellationToken cancellationToken)
        {
            var user = userAccessor.User;
            // Null when the user has no server tag timeline, and then CanMerge is false for every
            // row.
            var serverTagTimeline = await serverTagTimelineService.GetServerTagTimelineAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // Loads every timeline and filters by owner in memory. CanMerge is false for the
            // server tag timeline itself and true for the user's other timelines.
            return timelines.Where(a => a.OwnerId == user.UserId).Select(a => new TimelineViewModel
            {
                Username = a.User?.Username,
                TimelineKey = a.TimelineKey,
                SchemaName = a.SchemaName,
                DisplayName = a.DisplayName,
                UpdatedUtcTime = a.UpdatedUtcTime,
                CurrentChangeId = a.CurrentChangeId,
                Version = a.Version,
                DeviceDisplayName = a.DeviceDisplayName,
                CanDelete = a.OwnerId == user.UserId,
                CanMerge = serverTagTimeline != null && a.TimelineKey != serverTagTimeline.TimelineKey,
            }).ToArray();
        }

        [HttpPost("{timelineKey}/merge")]
        public async Task Merge(string timelineKey, CancellationToken cancellationToken)
        {
            // Checks ownership and Write before anything is merged.
            await AssertOwnTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            await myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        }

        [HttpDelete("{timelineKey}")]
        public async Task Delete(string timelineKey, CancellationToken cancellationToken)
        {
            await AssertOwnTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // The reason text and the acting user are passed along with the delete.
            await timelineService.DeleteTimelineAsync(timelineKey, "Deleted by its owner", userAccessor.User, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Requires write permission; another user's timeline is not found, as an unknown one.
        /// </summary>
        private async Task AssertOwnTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // The permission check comes before the lookup, so a request without Write fails
            // before any timeline is read.
            authorizationTokenAccessor.Token.AssertAuthorized(Operation.Write);
            var timeline = await timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // For example, user 7 asking for a key owned by user 9 gets the same NotFoundException
            // as for an unknown key.
            if (timeline == null || timeline.OwnerId != userAccessor.User.UserId)
            {
                throw new NotFoundException($"Timeline {timelineKey} not found!");
            }
        }
    }
}
