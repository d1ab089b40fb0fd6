/*
 * Plain data shapes for folders, groups, group lists and activities. All properties are settable,
 * and the strings are nullable. A group refers to its folder through FolderId, a group list names
 * its groups through GroupIds, and an activity refers to its group and group list by id.
 */
namespace Oblatix.ManicTime.Server.Resources;

public class FolderResource
{
    public string? DisplayName { get; set; }

    public string? Color { get; set; }

    public string? DisplayKey { get; set; }
}

public class GroupResource
{
    public string? TextData { get; set; }

    public string? DisplayName { get; set; }

    public string? Color { get; set; }

    public bool SkipColor { get; set; }

    public string? Icon16 { get; set; }

    public string? Icon32 { get; set; }

    public string? FolderId { get; set; }

    public string? DisplayKey { get; set; }
}

public class GroupListResource
{
    public string? Color { get; set; }

    /// <summary>
    /// Starts as an empty array, not null, so readers can enumerate it when no ids were set.
    /// </summary>
    public string[] GroupIds { get; set; } = [];
}

public class ActivityResource
{
    public DateTimeOffset? StartTime { get; set; }

    public DateTimeOffset? EndTime { get; set; }

    public string? TextData { get; set; }

    public string? DisplayName { get; set; }

    public string? GroupId { get; set; }

    public string? GroupListId { get; set; }

    public bool IsActive { get; set; }
}
