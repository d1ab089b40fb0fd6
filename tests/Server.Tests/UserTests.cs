/*
 * Tests the user service, with a fresh container for each test. It covers built-in user creation
 * with hashed passwords and encrypted tokens, get-or-create for Windows users under a seat limit,
 * lock and password-reset secrets, and primary team, mail error and email updates. It also covers
 * deactivation and deletion with their cleanup, per-user operation rights, duplicate names and
 * visible users. SignIn fakes the current user by putting a ServerUser and an AuthorizationToken
 * into HttpContext items, and the last test uses a TestServer for the first administrator's
 * sign-in.
 */
using System.Net;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserTests : IDisposable
{
    private readonly AutofacServiceProvider _container = TestContainer.Create();

    private IUserService Users => _container.GetRequiredService<IUserService>();

    private IUserDatabase Database => _container.GetRequiredService<IUserDatabase>();

    public void Dispose() => _container.Dispose();

    [Fact]
    public async Task A_built_in_user_is_created_with_a_hashed_password_and_encrypted_secrets()
    {
        // CreateAsync supplies password "secret", token "token" and cookie secret "cookie".
        var user = await CreateAsync("Bob");

        // The key is the lower-cased name ('Bob' becomes 'bob'), while Username keeps the original
        // case.
        Assert.Equal(("ManicTime", "bob", "Bob"), (user.UserType, user.UserKey, user.Username));
        Assert.True(new PasswordHasher().VerifyPassword(user.PasswordHash!, "secret"));
        Assert.Equal("token", TripleDesCipher.Decrypt(user.Token!));
        // "BOB" maps to the same key 'bob', so a second creation is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CreateAsync("BOB"));
        // A source with only a name, and no password, token or cookie secret, fails with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(Users.CreateUserSource("carl"), default));
    }

    [Fact]
    public async Task Get_or_create_refuses_an_unknown_built_in_user_and_archives_users_past_the_seats()
    {
        // A built-in user is never created on demand, so an unknown one throws.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(new ManicTimeUser("nobody")));

        var created = await Users.GetOrCreateUsersAsync([new WindowsUser("S-1-1", @"DOM\ann"), new WindowsUser("S-1-2", @"DOM\ben")]);
        var again = await Users.GetOrCreateUserAsync(new WindowsUser("S-1-1", @"DOM\ann"));

        // Without a license only one seat is available. The first Windows user is active and the
        // second is created archived.
        Assert.Equal([false, true], created.Select(a => a.Archived));
        Assert.Equal(created[0].UserId, again.ServerUser.UserId);
        // IsUserCreated is false when the call found an existing user.
        Assert.False(again.IsUserCreated);
        Assert.True((await Users.GetOrCreateUserAsync(new WindowsUser("S-1-3", @"DOM\cy"))).IsUserCreated);
    }

    [Fact]
    public async Task The_seat_check_without_a_license_allows_one_user()
    {
        // With 0 users the count is below the one-seat limit, and with 1 user it is not.
        Assert.True(await Users.IsUserCountBelowLicenseLimitAsync());
        await CreateAsync("dora");
        Assert.False(await Users.IsUserCountBelowLicenseLimitAsync());
    }

    [Fact]
    public async Task A_user_is_unlocked_only_with_its_lock_secret()
    {
        await CreateAsync("carl");
        // Locking needs a lock secret and throws ArgumentException without one.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.LockUserAsync(new ManicTimeUser("carl")));
        Assert.NotNull((await Users.LockUserAsync(new ManicTimeUser("carl", lockSecret: "lock")))!.LockSecret);

        // A wrong secret returns null and the user stays locked.
        Assert.Null(await Users.UnlockUserAsync(new ManicTimeUser("carl", null, "new", "t", "c", lockSecret: "wrong"), default));
        Assert.NotNull((await GetAsync("carl")).LockSecret);

        // The matching secret clears the lock and stores the new password that was passed in.
        var unlocked = await Users.UnlockUserAsync(new ManicTimeUser("carl", null, "new", "t", "c", lockSecret: "lock"), default);
        Assert.Null(unlocked.LockSecret);
        Assert.True(new PasswordHasher().VerifyPassword(unlocked.PasswordHash!, "new"));
    }

    [Fact]
    public async Task A_password_is_reset_with_the_reset_secret_or_hard()
    {
        await CreateAsync("dan");
        // Starting a reset needs a reset secret.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ForgetPasswordAsync(new ManicTimeUser("dan"), default));
        await Users.ForgetPasswordAsync(new ManicTimeUser("dan", passwordResetSecret: "reset") { PasswordResetDate = DateTime.UtcNow }, default);

        // A wrong secret returns null. The right one stores "p2" and clears the reset secret.
        Assert.Null(await Users.ResetPasswordAsync(new ManicTimeUser("dan", null, "p2", "t", "c", passwordResetSecret: "wrong"), default));
        var reset = await Users.ResetPasswordAsync(new ManicTimeUser("dan", null, "p2", "t", "c", passwordResetSecret: "reset"), default);
        Assert.True(new PasswordHasher().VerifyPassword(reset!.PasswordHash!, "p2"));
        Assert.Null(reset.PasswordResetSecret);

        // A hard reset with only a password throws. With the remaining arguments it sets "p3"
        // without needing any secret.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ResetPasswordHardAsync(new ManicTimeUser("dan", password: "p3"), default));
        var hard = await Users.ResetPasswordHardAsync(new ManicTimeUser("dan", null, "p3", "t", "c"), default);
        Assert.True(new PasswordHasher().VerifyPassword(hard.PasswordHash!, "p3"));
    }

    [Fact]
    public async Task Password_resets_older_than_a_day_are_cleared()
    {
        await CreateAsync("old");
        await CreateAsync("new");
        // The reset date is two days old for 'old' and current for 'new'. Only resets older than
        // one day are cleared.
        await Users.ForgetPasswordAsync(new ManicTimeUser("old", passwordResetSecret: "r") { PasswordResetDate = DateTime.UtcNow.AddDays(-2) }, default);
        await Users.ForgetPasswordAsync(new ManicTimeUser("new", passwordResetSecret: "r") { PasswordResetDate = DateTime.UtcNow }, default);

        await Users.RemoveAllExpiredPasswordResetsAsync();

        Assert.Null((await GetAsync("old")).PasswordResetSecret);
        Assert.NotNull((await GetAsync("new")).PasswordResetSecret);
    }

    [Fact]
    public async Task Primary_team_is_set_and_cleared()
    {
        var user = await CreateAsync("eva");
        // No team 5 was saved, yet the id is stored, so the value is not checked against teams. An
        // unknown user id returns null instead of throwing.
        Assert.Equal(5, (await Users.SetPrimaryTeamAsync(user.UserId, 5, default)).PrimaryTeamId);
        Assert.Null((await Users.SetPrimaryTeamAsync(user.UserId, null, default)).PrimaryTeamId);
        Assert.Null(await Users.SetPrimaryTeamAsync(999, 5, default));
    }

    [Fact]
    public async Task A_mail_error_is_set_only_on_a_locked_built_in_user()
    {
        var user = await CreateAsync("fay");
        var windowsUser = (await Users.GetOrCreateUserAsync(new WindowsUser("S-1-9", @"DOM\fay"))).ServerUser;

        // An unlocked built-in user and a Windows user both throw InvalidOperationException, and
        // an unknown id throws ArgumentException. The mail error is accepted only after locking.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(user.UserId, "bounced", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(windowsUser.UserId, "bounced", default));
        await Assert.ThrowsAsync<ArgumentException>(() => Users.SetMailErrorAsync(999, "bounced", default));

        await Users.LockUserAsync(new ManicTimeUser("fay", lockSecret: "lock"));
        await Users.SetMailErrorAsync(user.UserId, "bounced", default);
        Assert.Equal("bounced", (await GetAsync("fay")).MailError);
    }

    [Fact]
    public async Task The_email_is_changed()
    {
        var user = await CreateAsync("gil");
        await Users.ChangeUserEmailAsync(user.UserId, "gil@example.com", default);
        Assert.Equal("gil@example.com", (await GetAsync("gil")).Email);
        // Unlike SetPrimaryTeamAsync, an unknown id throws here.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.ChangeUserEmailAsync(999, "x@example.com", default));
    }

    [Fact]
    public async Task Deactivating_archives_the_user_and_removes_its_timelines()
    {
        var user = await CreateAsync("hal");
        await SaveTimelineAsync("hal-1", user);

        // Deactivating archives the user and also removes its timelines.
        var deactivated = await Users.DeactivateAsync(user, default);

        Assert.True(deactivated.Archived);
        Assert.Empty(await Timelines.GetTimelinesAsync());
    }

    [Fact]
    public async Task Deleting_marks_the_user_deleted_and_removes_only_its_timelines_and_work_time()
    {
        var user = await CreateAsync("ida");
        var other = await CreateAsync("jon");
        await SaveTimelineAsync("ida-1", user);
        await SaveTimelineAsync("jon-1", other);
        var settings = _container.GetRequiredService<GlobalAppSettings>();
        // Work-time entries for both users are committed, so deleting one user can be seen to
        // remove only that user's entry.
        using (var updater = await settings.GetUpdaterAsync())
        {
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTime { UserId = user.UserId }, new CustomWorkTime { UserId = other.UserId }]);
            await updater.CommitAsync();
        }

        await Users.Delete(user.UserId, default);

        // Deletion only marks the user: the row is still found with IncludeMarkedAsDeleted, while
        // the normal query returns nothing.
        var stored = (await Database.GetAsync(UserDatabaseQuery.All.WithUserId(user.UserId) with { IncludeMarkedAsDeleted = true })).Single();
        Assert.True(stored.Deleted);
        Assert.Empty(await Database.GetAsync(UserDatabaseQuery.All.WithUserId(user.UserId)));
        Assert.Equal(["jon-1"], (await Timelines.GetTimelinesAsync()).Select(a => a.TimelineKey));
        Assert.Equal([other.UserId], settings.GetSnapshot().GetWorkTimeCustomWorkTime().Select(a => a.UserId));
    }

    [Fact]
    public async Task References_of_users_marked_deleted_are_removed()
    {
        var user = await CreateAsync("kim");
        await SaveTimelineAsync("kim-1", user);
        // Marking the user deleted directly in the database leaves its timeline in place. The
        // cleanup pass removes it afterwards.
        await Database.SaveAsync(user.Delete());

        await Users.RemoveAllDeletedUserReferencesAsync();

        Assert.Empty(await Timelines.GetTimelinesAsync());
    }

    [Fact]
    public async Task Allowed_operations_depend_on_the_current_user_and_the_user_type()
    {
        var admin = await CreateAsync("admin");
        var other = await CreateAsync("lea");
        var windowsUser = (await Users.GetOrCreateUserAsync(new WindowsUser("S-1-5", @"DOM\max"))).ServerUser;

        // Rights are computed for each listed user relative to the acting user, admin.
        var operations = await Users.GetServerUserOperations([admin, other, windowsUser], admin.UserId, default);

        // Acting on themselves, admin may only edit and reset the password, not delete, archive or
        // lock. A Windows user allows only edit and delete.
        Assert.Equal([ServerUserOperation.Edit, ServerUserOperation.ResetPassword], operations[admin.UserId].Order());
        Assert.Equal(
            [ServerUserOperation.Edit, ServerUserOperation.Delete, ServerUserOperation.Archive, ServerUserOperation.Lock, ServerUserOperation.ResetPassword],
            operations[other.UserId].Order());
        Assert.Equal([ServerUserOperation.Edit, ServerUserOperation.Delete], operations[windowsUser.UserId].Order());
        // The single-user call must match the batch result, and CheckAllowedOperationsAsync
        // answers for one operation.
        Assert.Equal(operations[other.UserId], await Users.GetAllowedOperationsAsync(other, admin.UserId));
        Assert.True(await Users.CheckAllowedOperationsAsync(other, admin.UserId, ServerUserOperation.Delete));
        Assert.False(await Users.CheckAllowedOperationsAsync(admin, admin.UserId, ServerUserOperation.Delete));
    }

    [Fact]
    public async Task Duplicate_windows_user_names_are_renamed_except_the_first_and_no_directory_changes_them()
    {
        // Three Windows users whose names differ only in case.
        await Users.GetOrCreateUsersAsync([new WindowsUser("S-1-1", @"DOM\eve"), new WindowsUser("S-1-2", @"DOM\EVE"), new WindowsUser("S-1-3", @"DOM\eve")]);

        await Users.RenameDuplicateUsernames(default);
        // The directory update is expected to leave the renamed names as they are.
        await Users.UpdateNamesFromActiveDirectory(await Database.GetAllUsersAsync(), default);

        // The first user keeps its name. Later duplicates get '_old', then '_old1', appended to
        // their own spelling.
        Assert.Equal([@"DOM\eve", @"DOM\EVE_old", @"DOM\eve_old1"], (await Database.GetAllUsersAsync()).Select(a => a.Username));
    }

    [Fact]
    public async Task Visible_users_are_everyone_for_report_viewers_else_self_and_managed_members()
    {
        var manager = await CreateAsync("nia");
        var member = await CreateAsync("oto");
        await CreateAsync("pia");
        await _container.GetRequiredService<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(manager.UserId, IsManager: true), new TeamMember(member.UserId)]));
        var checker = _container.GetRequiredService<VisibleUsersChecker>();

        SignIn(manager);
        // Without the report-viewing right, the manager sees itself and its managed member, but
        // not 'pia'.
        Assert.Equal(["nia", "oto"], (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(a => a.Username));
        SignIn(manager, Operation.ViewOtherUsersReports);
        // ViewOtherUsersReports widens the result to all three users.
        Assert.Equal(3, (await checker.GetAllUsersVisibleToCurrentUserAsync()).Length);

        using (var updater = await _container.GetRequiredService<GlobalAppSettings>().GetUpdaterAsync())
        {
            updater.Set("multitenancy.enabled", true);
            await updater.CommitAsync();
        }

        // With multitenancy enabled, only the signed-in user remains, even though it manages 'oto'
        // and holds the same right.
        Assert.Equal(["nia"], (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(a => a.Username));
    }

    [Fact]
    public async Task The_first_administrator_signs_in_with_the_printed_password_unless_locked()
    {
        using var server = new TestServer();
        // Posts as 'admin' with the given password and a request body of type 'none'.
        async Task<HttpStatusCode> PostAsync(string password)
        {
            return (await server.SendAsync(HttpMethod.Post, "ui-api/requests", "admin", password, "{\"type\":\"none\"}")).StatusCode;
        }

        // NotFound rather than Unauthorized shows the printed password was accepted. A wrong
        // password gets 401.
        Assert.Equal(HttpStatusCode.NotFound, await PostAsync(server.AdminPassword));
        Assert.Equal(HttpStatusCode.Unauthorized, await PostAsync("wrong"));

        using var container = TestContainer.Create(server.DataDir);
        await container.GetRequiredService<IUserService>().LockUserAsync(new ManicTimeUser("admin", lockSecret: "lock"));
        // Once the administrator is locked, the same password is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, await PostAsync(server.AdminPassword));
    }

    private ITimelineService Timelines => _container.GetRequiredService<ITimelineService>();

    private Task<ServerUser> CreateAsync(string name)
    {
        return Users.CreateUserAsync(Users.CreateUserSource(name, password: "secret", token: "token", cookieSecret: "cookie"), default);
    }

    /// <summary>
    /// Finds a user by the built-in user type and key. Keys are lower-cased names, so callers pass
    /// lower-case names.
    /// </summary>
    private async Task<ServerUser> GetAsync(string name) => (await Database.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", name))).Single();

    private Task SaveTimelineAsync(string key, ServerUser user) => Timelines.SaveTimelineAsync(new Timeline(key, new TimelineUser(user.UserId, user.Username)));

    private void SignIn(ServerUser user, params Operation[] operations)
    {
        // Replaces the current HttpContext. The signed-in user and the operations granted to its
        // token are taken from these two items.
        _container.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            Items = { [typeof(ServerUser)] = user, [typeof(AuthorizationToken)] = new AuthorizationToken(operations.ToHashSet()) },
        };
    }
}
