using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineUser(int UserId, string Username);

public record Timeline(string TimelineKey, TimelineUser? User);

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken = default);

    Task DeleteTimelineAsync(string timelineKey, string reason, ServerUser? deletedBy, CancellationToken cancellationToken = default);
}

/// <summary>
/// The timelines, stored as documents keyed by their timeline key.
/// </summary>
public class TimelineService(DocumentDatabase documentDatabase) : ITimelineService
{
    private const string DocumentName = "timeline";

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default) => documentDatabase.GetAllAsync<Timeline>(DocumentName, cancellationToken);

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken = default)
    {
        return documentDatabase.SaveAsync(DocumentName, timeline.TimelineKey, timeline, cancellationToken);
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, ServerUser? deletedBy, CancellationToken cancellationToken = default)
    {
        await documentDatabase.DeleteAsync(DocumentName, timelineKey, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}) by {deletedBy?.Username ?? "the server"}.");
    }
}
