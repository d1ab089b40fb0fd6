using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ServerTags";

    /// <summary>
    /// The owner's timeline of the server tag schema, or null when the owner has none.
    /// </summary>
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken = default)
    {
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == SchemaName);
    }
}
