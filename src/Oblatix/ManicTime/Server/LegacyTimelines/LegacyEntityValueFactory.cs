/*
 * Builds EntityValues for legacy folders, groups, group lists and activities. String ids of
 * related resources are turned into integer entity ids by looking them up in dictionaries of
 * Change. Group and activity values start from the pairs parsed out of their text data, and fixed
 * fields are then appended. An activity whose time interval is invalid yields null instead of
 * values.
 */
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
	public static EntityValues CreateFolder(FolderResource folder)
	{
		return EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("name", folder.DisplayName), new KeyValuePair<string, object>("color", folder.Color), new KeyValuePair<string, object>("key", folder.DisplayKey));
	}

	public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
	{
		// Materialized once because the sequence is enumerated twice: by All and again when
		// building.
		IEnumerable<KeyValuePair<string, object>> values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
		// The display name is added only when the text data has no non-null name; for example, a
		// <Name>X</Name> element keeps X.
		if (values.All((KeyValuePair<string, object> a) => a.Key != "name" || a.Value == null))
		{
			values = values.Append(new KeyValuePair<string, object>("name", group.DisplayName));
		}
		return EntityValues.CreateNonNullValues(values.Append(new KeyValuePair<string, object>("color", group.Color)).Append(new KeyValuePair<string, object>("skipColor", group.SkipColor)).Append(new KeyValuePair<string, object>("icon16", group.Icon16))
			.Append(new KeyValuePair<string, object>("icon32", group.Icon32))
			.Append(new KeyValuePair<string, object>("folderId", (group.FolderId != null) ? new int?(folders[group.FolderId].EntityId) : ((int?)null)))
			.Append(new KeyValuePair<string, object>("key", group.DisplayKey))
			.ToArray());
	}

	public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
	{
		// Every id in GroupIds must be a key in groups, or the lookup throws.
		return EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("color", groupList.Color), new KeyValuePair<string, object>("groupIds", groupList.GroupIds.Select((string a) => groups[a].EntityId).ToArray()));
	}

	public static EntityValues CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
	{
		ActivityTimeInterval activityTimeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
		if (activityTimeInterval == null)
		{
			// Callers get null for an activity whose interval CreateValidOrNull rejects.
			return null;
		}
		// When setName is false, the name pair carries null instead of the display name.
		return EntityValues.CreateNonNullValues(LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData).Append(new KeyValuePair<string, object>("name", setName ? activity.DisplayName : null)).Append(new KeyValuePair<string, object>("groupId", (activity.GroupId != null) ? new int?(groups[activity.GroupId].EntityId) : ((int?)null)))
			.Append(new KeyValuePair<string, object>("groupListId", (activity.GroupListId != null) ? new int?(groupLists[activity.GroupListId].EntityId) : ((int?)null)))
			.Append(new KeyValuePair<string, object>("isActive", activity.IsActive))
			.Append(activityTimeInterval.CreateFieldValue())
			.ToArray());
	}
}
