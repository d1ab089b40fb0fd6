/*
 * Tests timeline features. The my-timelines UI API lists, merges into the server-tag timeline and
 * deletes, and refuses merges under certain conditions. Legacy helpers turn tag text data and
 * resources into entity values and data-moving resources. The API tests open a second container on
 * the TestServer's data folder, so timelines saved through that container are the ones the HTTP
 * endpoints see.
 */
using System.Dynamic;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Server.Tests;

public class TimelineTests
{
    /// <summary>
    /// Shared is on both the server-tag timeline and 'source', while Own is only on 'source'. The
    /// merge result therefore shows whether a tag already in the target is added twice.
    /// </summary>
    private static readonly TagEntry Shared = new("a", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddHours(1));
    private static readonly TagEntry Own = new("b", DateTimeOffset.UnixEpoch.AddHours(2), DateTimeOffset.UnixEpoch.AddHours(3));

    [Fact]
    public async Task A_user_lists_merges_and_deletes_their_timelines()
    {
        using var server = new TestServer();
        using var container = TestContainer.Create(server.DataDir);
        var timelines = container.GetRequiredService<ITimelineService>();
        var admin = new TimelineUser(1, "admin");
        await timelines.SaveTimelineAsync(new Timeline("server-tags", admin) { SchemaName = ServerTagTimelineService.SchemaName, Tags = [Shared] });
        await timelines.SaveTimelineAsync(new Timeline("source", admin) { SchemaName = "Tags", Tags = [Shared, Own] });
        await timelines.SaveTimelineAsync(new Timeline("other", admin) { SchemaName = "Tags" });
        await timelines.SaveTimelineAsync(new Timeline("not-mine", new TimelineUser(2, "bob")) { SchemaName = "Tags" });

        // Only the requesting user's timelines are listed, in save order, so 'not-mine', owned by
        // user 2, is missing.
        var rows = JArray.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/myTimelines")).Content.ReadAsStringAsync());
        Assert.Equal(["server-tags", "source", "other"], rows.Select(a => (string)a["timelineKey"]!));
        // The server-tag timeline cannot be merged into itself, while the Tags timelines can.
        Assert.Equal([false, true, true], rows.Select(a => (bool)a["canMerge"]!));
        Assert.All(rows, a => Assert.True((bool)a["canDelete"]!));

        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "ui-api/myTimelines/source/merge")).StatusCode);
        // Merging adds only the tags the target lacks. Shared is already there, so the target
        // becomes [Shared, Own], and 'source' is then removed.
        Assert.Equal([Shared, Own], (await timelines.GetTimelineAsync("server-tags"))!.Tags);
        Assert.Null(await timelines.GetTimelineAsync("source"));

        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Delete, "ui-api/myTimelines/other")).StatusCode);
        // Deleting another user's timeline is answered like an unknown key, with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.SendAsync(HttpMethod.Delete, "ui-api/myTimelines/not-mine")).StatusCode);
        Assert.Equal(["server-tags", "not-mine"], (await timelines.GetTimelinesAsync()).Select(a => a.TimelineKey));
    }

    [Fact]
    public async Task Merging_refuses_unknown_or_others_keys_a_missing_or_same_target_and_users_without_write()
    {
        using var server = new TestServer();
        using var container = TestContainer.Create(server.DataDir);
        var timelines = container.GetRequiredService<ITimelineService>();
        var bob = new TimelineUser(2, "bob");
        await timelines.SaveTimelineAsync(new Timeline("admins", new TimelineUser(1, "admin")) { SchemaName = "Tags" });
        await timelines.SaveTimelineAsync(new Timeline("bob-tags", bob) { SchemaName = ServerTagTimelineService.SchemaName });
        await timelines.SaveTimelineAsync(new Timeline("bobs", bob) { SchemaName = "Tags", Tags = [Own] });

        Assert.Equal(HttpStatusCode.NotFound, (await server.SendAsync(HttpMethod.Post, "ui-api/myTimelines/unknown/merge")).StatusCode);
        // 'admins' exists, but its owner has no server-tag timeline yet, so the missing target
        // gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Post, "ui-api/myTimelines/admins/merge")).StatusCode);
        await timelines.SaveTimelineAsync(new Timeline("server-tags", new TimelineUser(1, "admin")) { SchemaName = ServerTagTimelineService.SchemaName });
        // Merging the server-tag timeline into itself gives 400. Merging bob's 'bobs' gives 404,
        // as with an unknown key.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Post, "ui-api/myTimelines/server-tags/merge")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.SendAsync(HttpMethod.Post, "ui-api/myTimelines/bobs/merge")).StatusCode);
        // The refused merge left bob's tags unchanged.
        Assert.Equal([Own], (await timelines.GetTimelineAsync("bobs"))!.Tags);

        // An Administrators role with no users and a non-default Users role leave the requester
        // without write rights. The unknown key now gets 403 instead of 404, so the rights check
        // runs before the key lookup.
        await container.GetRequiredService<ServerRoleDatabase>().SaveAsync(new RoleModel { RoleId = ServerRoleDatabase.AdministratorsRoleId, Name = "Administrators", Users = [] });
        await container.GetRequiredService<ServerRoleDatabase>().SaveAsync(new RoleModel { RoleId = "users", Name = "Users", Users = [], IsDefault = false });
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Post, "ui-api/myTimelines/unknown/merge")).StatusCode);
    }

    [Fact]
    public void Text_data_turns_into_camel_cased_values_and_back()
    {
        // The leading BOM is accepted and element names come back camel-cased. Only notes and
        // relatedActivityId are returned, and the numeric text comes back as the int 7.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(
            "\ufeff<TagActivityTextData><Notes>note</Notes><Empty /><IsOvernightActivity>true</IsOvernightActivity><RelatedActivityId>7</RelatedActivityId></TagActivityTextData>");
        Assert.Equal([new KeyValuePair<string, object>("notes", "note"), new KeyValuePair<string, object>("relatedActivityId", 7)], values);

        dynamic other = new ExpandoObject();
        other.project = "x";
        // Property names of the dynamic are Pascal-cased and written first, followed by
        // RelatedActivityId and Notes from the arguments.
        Assert.Equal(
            "<TagActivityTextData><Project>x</Project><RelatedActivityId>7</RelatedActivityId><Notes>note</Notes></TagActivityTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 7, "note", other));
        // An empty set of extra values, or a schema name the helper does not know, returns null
        // rather than empty text data.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Tag.Type.Name, "Group", new ExpandoObject()));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Unknown", "Group", other));
    }

    [Fact]
    public void Entity_values_of_folders_groups_group_lists_and_activities_are_built()
    {
        // These maps turn resource string ids into Change entries. For example, FolderId 'f'
        // resolves to folderId 11 and GroupId 'g' to 21.
        var folders = new Dictionary<string, Change> { ["f"] = new(11) };
        var groups = new Dictionary<string, Change> { ["g"] = new(21) };
        var groupLists = new Dictionary<string, Change> { ["l"] = new(31) };
        var start = DateTimeOffset.UnixEpoch;

        Assert.Equal(new EntityValues { ["name"] = "Folder", ["key"] = "k" }, LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Folder", DisplayKey = "k" }));
        // The name taken from TextData wins over DisplayName.
        Assert.Equal(
            new EntityValues { ["name"] = "From text", ["skipColor"] = true, ["folderId"] = 11 },
            LegacyEntityValueFactory.CreateGroup(new GroupResource { TextData = "<TagGroupTextData><Name>From text</Name></TagGroupTextData>", DisplayName = "Group", SkipColor = true, FolderId = "f" }, folders));
        Assert.Equal(new EntityValues { ["color"] = "red", ["groupIds"] = new[] { 21 } }, LegacyEntityValueFactory.CreateGroupList(new GroupListResource { Color = "red", GroupIds = ["g"] }, groups));

        var activity = new ActivityResource { StartTime = start, EndTime = start.AddHours(1), DisplayName = "Work", GroupId = "g", GroupListId = "l", IsActive = true };
        Assert.Equal(
            new EntityValues { ["name"] = "Work", ["groupId"] = 21, ["groupListId"] = 31, ["isActive"] = true, ["timeInterval"] = new ActivityTimeInterval(start, start.AddHours(1)) },
            LegacyEntityValueFactory.CreateActivity(activity, true, groups, groupLists));
        // An activity that ends before it starts returns null instead of entity values.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start, EndTime = start.AddHours(-1) }, true, groups, groupLists));
    }

    [Fact]
    public void Data_moving_resources_are_built_from_their_sources()
    {
        var report = new SharedReport { Id = 3, Hash = "h", Name = "Report", TagCombinations = ["a"], BillableFilterType = 2 };
        var resource = SharedReportResource.Create(report);
        // The shared report's fields are copied unchanged into the resource.
        Assert.Equal((3, "h", "Report", report.TagCombinations, 2), (resource.Id, resource.Hash, resource.Name, resource.TagCombinations, resource.BillableFilterType));

        var screenshots = ScreenshotDocumentsResource.Create("oidc", "env", DateTimeOffset.UnixEpoch, 9);
        Assert.Equal(("oidc", "env", DateTimeOffset.UnixEpoch, 9L), (screenshots.OpenIdConnectUserId, screenshots.EnvironmentId, screenshots.ScreenshotTime, screenshots.Sequence));
    }
}
