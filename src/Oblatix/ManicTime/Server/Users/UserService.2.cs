using Autofac;
using Oblatix.ManicTime.Server.Core;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveYears;
using Oblatix.ManicTime.Server.PublicApi.V3;
using Oblatix.ManicTime.Server.Reporting.SavedReports;
using Oblatix.ManicTime.Server.Sessions;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Tags;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Teams.Administration;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Worktime;
using Oblatix.ManicTime.Shared.LicensedFeatures;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Admin;
using Oblatix.ManicTime.Server.Overview.UserOverviewSettings;
using Oblatix.ManicTime.Server.Retention;
using Oblatix.ManicTime.Server.Sharing;
using Oblatix.ManicTime.Server.Tasks;
using Oblatix.ManicTime.Server.Users.Errors;
using Oblatix.ManicTime.Server.WorkAreaPlannings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Config;
using Oblatix.ManicTime.Shared.Desktop;
using Oblatix.ManicTime.Shared.DiffMatchPatch;
using Oblatix.ManicTime.Shared.EventTables;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.TakeFiveUtil;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.V3;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        ManicTimeUser user = await ctx.FindUserByUsername(manicTimeUser.Username) ?? throw new UserNotFoundException();
        // The caller must supply the reset date and secret. The null-forgiving reads throw if they
        // are missing.
        user.PasswordResetDate = manicTimeUser.PasswordResetDate!.Value;
        user.PasswordResetSecret = manicTimeUser.PasswordResetSecret!;
        await ctx.SaveChangesAsync(cancellationToken);

        return new ServerUser(user);
    }

    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        ManicTimeUser user = await ctx.FindUserByUsername(manicTimeUser.Username)
            ?? throw new UserNotFoundException();
        user.PasswordHashVersion = manicTimeUser.PasswordHashVersion!.Value;
        user.PasswordHash = manicTimeUser.PasswordHash!;
        user.PasswordSalt = manicTimeUser.PasswordSalt!;
        user.LastPasswordExpireDate = manicTimeUser.LastPasswordExpireDate!.Value;
        // A completed reset clears the reset link, its date and any generated password, so neither
        // the link nor the generated password can be used again.
        user.PasswordResetSecret = null!;
        user.PasswordResetDate = null!;
        user.PasswordGeneratedSecret = null!;
        user.PasswordExpired = false;
        // The new hash is recorded in the history table in the same save as the password change.
        user.PasswordHistories.Add(new PasswordHistory { Password = user.PasswordHash, UserId = user.UserId });
        await ctx.SaveChangesAsync(cancellationToken);

        // History is trimmed after the save, so the count already includes the password just
        // added. Example: with a limit of 5, the sixth entry triggers removal of the oldest ones.
        if (await PasswordHistoryModel.GetCount(user.UserId) > await SystemSetting.PreviousPasswordsAmount())
        {
            await PasswordHistoryModel.RemoveOldPasswordHistory(user.UserId);
        }
        return new ServerUser(user);
    }

    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        var user = await ctx.FindUserByUsername(manicTimeUser.Username) ?? throw new UserNotFoundException();
        user.PasswordHash = manicTimeUser.PasswordHash!;
        user.PasswordHashVersion = manicTimeUser.PasswordHashVersion!.Value;
        user.PasswordSalt = manicTimeUser.PasswordSalt!;
        user.LastPasswordExpireDate = manicTimeUser.LastPasswordExpireDate!.Value;
        // A hard reset also replaces the cookie secret, unlike ResetPasswordAsync. It does not
        // touch the password history or the expired flag.
        user.CookieSecret = manicTimeUser.CookieSecret!;
        user.PasswordResetSecret = null;
        await ctx.SaveChangesAsync(cancellationToken);
        return new ServerUser(user);
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        var user = await ctx.FindUserByUserId(userId) ?? throw new UserNotFoundException();
        user.Email = email;
        await ctx.SaveChangesAsync(cancellationToken);
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        await using var ctx = ManicTimeProject.NewContext(readOnly: false);
        // The read, the clearing and the save all run in one transaction, so the cleared links are
        // committed together.
        await using var transaction = await ctx.Database.BeginTransactionAsync(IsolationLevel.ReadUncommitted,
            cancellationToken);
        // The setting is in hours and PasswordResetDate is stored as ticks, so the cut-off is
        // converted to ticks before comparing. Example: a setting of 24 clears resets requested
        // more than 24 hours before now (UTC).
        var expiredDate = DateTime.UtcNow.AddHours(-await SystemSetting.PasswordResetLinkExpiredTime()).Ticks;
        // Users with no pending reset have a null PasswordResetDate. A comparison with null is not
        // true, so those rows are not loaded.
        var expiredResets = await ctx.Users.Where(e => e.PasswordResetDate < expiredDate).ToListAsync(cancellationToken);
        expiredResets.ForEach(e =>
        {
            e.PasswordResetDate = null!;
            e.PasswordResetSecret = null!;
        });

        await ctx.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        var user = await ctx.FindUserByUserId(userId) ?? throw new UserNotFoundException();
        // A null error is stored as an empty string, so the column never holds null.
        user.MailError = mailError ?? String.Empty;
        await ctx.SaveChangesAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser? user, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        if (user == null)
        {
            return;
        }

        if (String.IsNullOrWhiteSpace(user.Username))
        {
            return;
        }

        // Only Windows users are looked up in the directory. Other user types are left unchanged.
        if (user.UserType is not "Windows")
        {
            return;
        }

        try
        {
            var domainFullName = await ActiveDirectoryUtils.GetAdUserDisplayNameAsync(user.Username, cancellationToken);
            var domainEmail = await ActiveDirectoryUtils.GetAdUserEmailAsync(user.Username, cancellationToken);
            var domainErrorMessage = String.Empty;
            // A directory user with no e-mail is marked with a mail error instead of failing. The
            // error text is cleared when an e-mail is found.
            if (String.IsNullOrWhiteSpace(domainEmail))
            {
                domainErrorMessage = "Non Domain User";
            }

            user.Email = domainEmail ?? string.Empty;
            user.DisplayName = domainFullName ?? string.Empty;
            user.MailError = domainErrorMessage;

            await ctx.UpdateUser(user, cancellationToken);
        }
        catch (Exception e)
        {
            TraceService.WriteTrace(e);
        }
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        using var scope = AutofacWebConfiguration.Container.BeginLifetimeScope();

        long progressId = 0;
        var progressService = scope.ResolveOptional<IProgressService>();
        var userId = serverUser.UserId;

        // The archive deletion reports a (progress id, fraction) pair. The fraction is scaled to a
        // percentage, so 0.25 is shown as 25.
        var progress = new Progress<Tuple<long, double>>(e =>
        {
            progressId = e.Item1;
            progressService?.Report(new OperationProgress
            {
                Id = progressId,
                Name = Resources.TextResources.UserSaver_TimelinesProgress,
                Percent = e.Item2 * 100,
                IsIndeterminate = false
            });
        });

        // References are removed one service at a time with no shared transaction. If a step
        // fails, the steps before it stay done.
        await scope.Resolve<IArchiveService>().DeleteAsync(userId, progress, cancellationToken);
        await scope.Resolve<IAnnotationService>().DeleteByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IMessageService>().DeleteByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<ISessionService>().DeleteByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<ISavedReportService>().DeleteByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<ITimelineService>().DeleteSlackboardEntriesByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IUserService>().DeleteShareLinksByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<ITimelineService>().DeleteTracksByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<ITimelineService>().DeleteDigestItemsByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<ITimelineService>().DeleteReminderByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<ITaskService>().DeleteTasksByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<ITimelineService>().DeleteSlackboardTemplatesByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IUserService>().DeleteUserColorPalettesByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IUserService>().DeleteClockActivityDefinitionsByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IUserService>().DeleteClockActivitiesByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IUserService>().DeleteClockPendingActivitiesByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IRetentionServiceConfig>().DeleteByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IUserOverviewSettingsService>().DeleteByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IUserOverviewSettingsService>().DeleteSharedReportingPageByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IUserOverviewSettingsService>().DeleteTimenavigatorPageByUserIdAsync(userId, cancellationToken);
        await scope.Resolve<IWorkAreaPlanningService>().DeleteByUserIdAsync(userId, cancellationToken);
        // Custom work time settings and timelines are removed last, through this class's own
        // contexts.
        await DeleteCustomWorkTimeSettingsAsync(serverUser.UserId, cancellationToken);
        await DeleteUserTimelinesAsync(serverUser.UserId, cancellationToken);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext();
        // Only the custom work time definitions setting is removed. The user's other settings are
        // kept.
        var settings = await ctx.UserSettings.Where(e => e.SettingsName == nameof(UserSetting.CustomWorktimeDefinitions) && e.UserId == userId).ToListAsync(cancellationToken);
        ctx.RemoveRange(settings);
        await ctx.SaveChangesAsync(cancellationToken);
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext();
        // Batch size for timeline deletion, so no single delete covers every timeline a user owns.
        const int size = 1000;
        while (true)
        {
            var paths = await ctx.UserTimelines
               .Where(e => e.UserId == userId)
               .OrderBy(e => e.TimelinePath)
               .Select(e => e.TimelinePath)
               .Take(size + 1)
               .ToListAsync(cancellationToken);
            // Paths are ordered and up to size+1 are read, so after Distinct the count is capped
            // at size. The last kept path is the cut-off for one delete batch. Example: 1001 rows,
            // all distinct, give count 1000 and maxPath = paths[999].
            var count = paths.Distinct().Take(size).Count();
            if (count == 0)
            {
                // The loop ends only when a query returns no timelines for the user. Each pass
                // must remove at least the rows up to maxPath, or the loop would run forever.
                break;
            }

            var maxPath = paths[count - 1];
            UserTimelineModel.DeleteByUserId(userId, maxPath);
        }
    }

    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null,
        string? token = null, string? cookieSecret = null,
        string? lockSecret = null, string? passwordResetSecret = null)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret,
            passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        var user = await ctx.FindUserByUserId(serverUser.UserId) ?? throw new UserNotFoundException();
        // The user is marked inactive and their reset link is cleared before their data is
        // removed. If removal fails, the user stays deactivated.
        user.Activated = false;
        user.Reports = new List<ReportModel>();
        user.PasswordResetDate = null!;
        user.PasswordResetSecret = null!;
        await ctx.SaveChangesAsync(cancellationToken);
        // Deactivation is logged as a user DELETE command in the usage log.
        await UsageUtils.WriteCommandUsageLine("USER", -1, "DELETE", false);
        await RemoveAllUserReferencesAsync(serverUser, cancellationToken);
        return new ServerUser(user);
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        // Only active users that are not deleted count toward the license.
        var users = await ctx.Users.Where(e => !e.Deleted && e.Activated).ToListAsync(cancellationToken);
        // The limit depends on how many guest users there are. If no license count is returned,
        // zero counts are used. Reaching the limit exactly still passes (<=).
        return users.Count <= (await LicenseServiceClient.GetInstance().GetUsersLicenseCountAsync() ?? new UsersLicenseCount(0, 0)).GetMaximumLicenseCount(users.Count(e => e.UserType == "Guest"));
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);

        // This query is loaded once for all users, then filtered per user inside the loop.
        var annualLeaves = await ctx.AnnualLeaves
           .Where(a => a.LeaveType == LeaveType.HolidayExtraDayForManagersInSameTeam)
           .Join(ctx.Teams, a => a.TeamId, t => t.TeamId, (a, t) => new { a, t })
           .Join(ctx.UserTeams, at => at.t.TeamId, ut => ut.TeamId, (at, ut) => new { at.a.UserId, ut.User.Username })
           .ToArrayAsync(cancellationToken);


        // The loop walks a snapshot of the input, while `users` is reassigned to filter entries
        // out of the final result.
        foreach (var user in users.ToList())
        {
            // Windows users whose username is all digits are left out of the returned dictionary,
            // but their operations are still refreshed.
            if (int.TryParse(user.Username, out _) && user.UserType == "Windows")
            {
                users = users.Where(e => e.UserKey != user.UserKey && e.UserId != user.UserId);
            }

            var teamMembers =
                await RetrieveTeamsAndMembers.ForManager(user.GetTimelineDbPath(), cancellationToken);
            // Teams with no key are dropped, because the annual leave match below reads e.Key.Key.
            teamMembers = teamMembers.Where(e => e.Key is not null).ToArray();

            var annualLeavesForUser =
                annualLeaves.Where(a => a.UserId == user.UserId).Select(e => e.Username).ToHashSet();
            var annualLeaveTeamMembers = teamMembers
               .Where(e => annualLeavesForUser.Contains(e.Key.Key))
               .ToConcurrentImmutableArray();

            await user.RefreshAllowedOperations(teamMembers, CurrentUserExternal.UserId == currentUserId,
                annualLeaveTeamMembers);
        }

        // The result has one entry per user. Duplicate user ids in the input make ToDictionary
        // throw.
        return users.ToDictionary(e => e.UserId, e => (IReadOnlySet<ServerUserOperation>)e.AllAllowedOperations);
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        await using ManicTimeProjectContext ctx = ManicTimeProject.NewContext(readOnly: false);
        // The user is reloaded from the database, so the check uses stored data rather than the
        // state the caller passed in.
        user = new ServerUser(await ctx.FindUserByUserId(user.UserId) ?? throw new UserNotFoundException());
        var teamMembers = await RetrieveTeamsAndMembers.ForManager(user.TimelineDbPath, cancellationToken);
        var annualLeaves = await ctx.AnnualLeaves
           .Where(a => a.LeaveType == LeaveType.HolidayExtraDayForManagersInSameTeam)
           .Join(ctx.Teams, a => a.TeamId, t => t.TeamId, (a, t) => new { a, t })
           .Join(ctx.UserTeams, at => at.t.TeamId, ut => ut.TeamId, (at, ut) => new { at.a.UserId, ut.User.Username })
           .Where(e => e.UserId == user.UserId)
           .ToArrayAsync(cancellationToken);

        var annualLeaveUsernames = annualLeaves.Select(e => e.Username).ToHashSet();
        await user.RefreshAllowedOperations(teamMembers, CurrentUserExternal.UserId == currentUserId,
            teamMembers.Where(e => e.Key is not null && annualLeaveUsernames.Contains(e.Key.Key)).ToConcurrentImmutableArray());
        // An operation is allowed if it is found in either AllowedOperations or
        // AllAllowedOperations.
        return user.AllowedOperations.Any(e => e == serverUserOperation) ||
            user.AllAllowedOperations.Any(e => e == serverUserOperation);
    }
}
