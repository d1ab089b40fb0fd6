using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// The source's tag entries are added to the target's; those the target holds already are
    /// not added again.
    /// </summary>
    Merge,
}

public class TagImportService(ITimelineService timelineService, TimeProvider timeProvider)
{
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken = default)
    {
        var current = await timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false) ?? target;
        await timelineService.SaveTimelineAsync(current with
        {
            Tags = current.Tags.Union(source.Tags).ToArray(),
            CurrentChangeId = current.CurrentChangeId + 1,
            UpdatedUtcTime = timeProvider.GetUtcNow().UtcDateTime,
        }, cancellationToken).ConfigureAwait(false);
    }
}
