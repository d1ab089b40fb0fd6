/*
 * Defines timelines and stores them through DocumentDatabase under the "timeline" name, keyed by
 * TimelineKey. Reads load every stored timeline and filter in memory. Saving a timeline with a
 * known key replaces it, and each deletion is logged with who asked for it and why.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineUser(int UserId, string Username);

/// <summary>
/// One tag entry of a timeline: its tags over a time interval.
/// </summary>
public record TagEntry(string Tags, DateTimeOffset StartTime, DateTimeOffset EndTime);

public record Timeline(string TimelineKey, TimelineUser? User)
{
    public string SchemaName { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public DateTime UpdatedUtcTime { get; init; }

    public int CurrentChangeId { get; init; }

    public string? Version { get; init; }

    public string? DeviceDisplayName { get; init; }

    public TagEntry[] Tags { get; init; } = [];

    /// <summary>
    /// Left out of the stored JSON and derived from User on each read, 0 when there is no user.
    /// </summary>
    [JsonIgnore]
    public int OwnerId => User?.UserId ?? 0;
}

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken = default);

    Task DeleteTimelineAsync(string timelineKey, string reason, ServerUser? deletedBy, CancellationToken cancellationToken = default);
}

/// <summary>
/// The timelines, stored as documents keyed by their timeline key.
/// </summary>
public class TimelineService(DocumentDatabase documentDatabase) : ITimelineService
{
    private const string DocumentName = "timeline";

    /// <summary>
    /// Timelines come back in the order they were first saved.
    /// </summary>
    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default) => documentDatabase.GetAllAsync<Timeline>(DocumentName, cancellationToken);

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default)
    {
        // Loads all timelines and compares keys exactly, case included; a missing key gives null.
        return (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(a => a.TimelineKey == timelineKey);
    }

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken = default)
    {
        // The stored key is TimelineKey, so two timelines with the same key cannot both be kept.
        return documentDatabase.SaveAsync(DocumentName, timeline.TimelineKey, timeline, cancellationToken);
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, ServerUser? deletedBy, CancellationToken cancellationToken = default)
    {
        await documentDatabase.DeleteAsync(DocumentName, timelineKey, cancellationToken).ConfigureAwait(false);
        // Logged even when no document had that key; a null deletedBy is reported as the server.
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}) by {deletedBy?.Username ?? "the server"}.");
    }
}
