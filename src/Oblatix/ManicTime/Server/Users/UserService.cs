using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Programmer;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Claims;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TeamDatabase teamDatabase,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService,
    PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger,
    TokenGenerator tokenGenerator,
    IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings,
    NotificationService notificationService,
    IServiceProvider serviceProvider,
    TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,
    AssignmentUpdaterFactory assignmentUpdaterFactory,
    TimeProvider timeProvider
) : IUserService
{
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase = teamDatabase;
    private readonly LeaveService _leaveService = leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
    private readonly ITimelineService _timelineService = timelineService;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly ILogger<UserService> _logger = logger;
    private readonly TokenGenerator _tokenGenerator = tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly NotificationService _notificationService = notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly LicenseStatusProvider _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
    // The _getOrCreateUserLock.LockAsync() serves as an atomization mechanism for GetOrCreateUserAsync() operations,
    // by allowing only one call of GetOrCreateUserAsync() at a time, with a specific userSource.UserIdentifier.
    // Calling LockAsync with different userSource.UserIdentifier leads to different locks, so several calls with
    // different userSource.UserIdentifier can be in progress at the same time.
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(enableDebugLogging: true);

    public bool CanEditUsers => true;

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Fails before anything is removed if the target user does not exist or no user is signed
        // in.
        var userToRemove = await _userDatabase.FindByIdAsync(userId) ?? throw new InvalidOperationException($"User with id {userId} not found");
        var loggedInUser = _timelineService.GetCurrentUser().GetCurrentUser() ?? throw new InvalidOperationException("Current user is null.");

        // Blocks self-deletion. The signed-in user's id is also needed later as the new owner of
        // the deleted user's notifications.
        if (userId == loggedInUser.Id)
            throw new InvalidOperationException("Cannot delete the currently logged-in user.");

        // The user row is deleted first, and the remaining steps clean up references by id. If a
        // later step throws, the user is already gone; RemoveAllDeletedUserReferencesAsync can
        // then remove the leftover references.
        await _userDatabase.DeleteAsync(userId, cancellationToken);

        await _teamDatabase.UpdateUserTeamsAsync(userToRemove.Id, [], cancellationToken);
        await _screenshotsDiagnosticsService.RemoveUserScreenshots(userToRemove.Id, cancellationToken);
        var userInAppSettings = _globalAppSettings.AppSettings?.UserResources.Users.FirstOrDefault(x => x.ManicTimeUser?.Id == userToRemove.Id);

        if (userInAppSettings is not null)
            _globalAppSettings.AppSettings?.UserResources.Users.Remove(userInAppSettings);

        var tenantUid = _userContextScopeFactory.Context.TenantUid;

        // With multitenancy on, token removal is limited to the current tenant. Otherwise all
        // tokens of the user are removed.
        if (_multitenancySettings.IsEnabled)
        {
            await _tokenGenerator.RemoveAllTokensByUserOfTenant(userToRemove.Id, tenantUid, cancellationToken);
        }
        else
        {
            await _tokenGenerator.RemoveAllTokensByUser(userToRemove.Id, cancellationToken);
        }

        var gaps = _timelineService.GetRegisteredGaps();
        var affectedGaps = gaps.Where(g => g.UserId == userId).ToList();

        foreach (var gap in affectedGaps)
            await _timelineService.RemoveGapAsync(gap.Id);

        var timelines = _timelineService.GetRegisteredTimelines();
        // Only the first timeline registered for the user is removed.
        var timelineToRemove = timelines.FirstOrDefault(t => t.UserId == userId);

        if (timelineToRemove is not null)
            await _timelineService.RemoveTimelineAsync(timelineToRemove);

        // Remove associations of tags and expected categories with deleted user
        _timelineService.RemoveUserIdFromAssignments(userId);
        _timelineService.RemoveUserIdFromExpectedCategories(userId);

        await _leaveService.RemoveLeavesAssociatedWithDeletedUser(userId);
        await _leaveTypeDatabase.RemoveUserFromLeaveTypesAsync(userId, cancellationToken);

        await _annualLeaveDatabase.RemoveUserFromAnnualLeavesAsync(userId, cancellationToken);
        // Statistics are recomputed only after all gaps, timelines and leaves of the user are
        // removed, so they no longer include that user.
        await _timelineService.UpdateStatisticsAsync(cancellationToken);
        // Notifications that point to the deleted user are reassigned to the administrator who
        // performed the delete.
        await _notificationService.ReplaceInexistentUserId(userId, loggedInUser.Id, cancellationToken);
    }

    /// <summary>
    /// Sweeps every store for user ids that are not in the current user list. This covers deletions
    /// whose cleanup did not finish.
    /// </summary>
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<ServerUser> users = await GetUsersAsync();
        var existingUserIds = users.Select(x => x.Id).ToList();
        // The system user receives notifications of users that no longer exist. Without a system
        // user the cleanup stops before changing anything.
        var fallbackUserId = users.FirstOrDefault(x => x.IsSystemUser)?.Id;

        if (fallbackUserId is null)
            throw new InvalidOperationException("System user was not found.");

        await _leaveService.RemoveOrUpdateLeavesOfDeletedUsers(existingUserIds);
        await _globalAppSettings.RemoveNonexistentUserSettingsAsync(existingUserIds);
        _timelineService.RemoveUserIdFromAssignments(existingUserIds);
        _timelineService.RemoveUserIdFromExpectedCategories(existingUserIds);
        await _notificationService.RemoveOrUpdateNotificationsForDeletedUsers(existingUserIds, fallbackUserId.Value, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Imported users and users with no directory SID are left as they are. A SID the directory
        // no longer resolves leaves that user unchanged.
        var usersWithNotEmptyActiveDirectorySid = users.Where(u => !string.IsNullOrWhiteSpace(u.ActiveDirectorySid) && !u.IsImported).ToList();

        foreach (var user in usersWithNotEmptyActiveDirectorySid)
        {
            var userFoundInActiveDirectory = _windowsUserFinder.CreateServerUser(user.ActiveDirectorySid!);

            if (userFoundInActiveDirectory != null)
                await UpdateAsync(user, userFoundInActiveDirectory);
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllAsync();
        var usersWithNotEmptyActiveDirectorySid = users.Where(u => !string.IsNullOrWhiteSpace(u.ActiveDirectorySid));
        var usersGroupedByLoginName = usersWithNotEmptyActiveDirectorySid.GroupBy(u => u.UserName);

        foreach (var group in usersGroupedByLoginName)
        {
            // The first user in each group keeps its name. Only the later duplicates are refreshed
            // from the directory to pick up a different name.
            foreach (var user in group.Skip(1))
            {
                var userFoundInActiveDirectory = _windowsUserFinder.CreateServerUser(user.ActiveDirectorySid!);

                if (userFoundInActiveDirectory is null)
                    continue;

                // Skips the rename when the name from the directory already belongs to some
                // group's key, so renaming cannot create a new duplicate. The check uses the
                // grouping built at the start, so names assigned earlier in this loop are not
                // counted.
                var isNewUsernameAlreadyTaken = usersGroupedByLoginName.Any(x => x.Key == userFoundInActiveDirectory.UserName);

                if (isNewUsernameAlreadyTaken)
                    continue;

                await UpdateAsync(user, userFoundInActiveDirectory);
            }
        }
    }

    /// <summary>
    /// Sources are processed one after another, not in parallel. A failure for one source is logged
    /// and skipped, so the result holds only the users that were found or created. Conflicts with a
    /// null User are left out as well.
    /// </summary>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var users = new ConcurrentBag<ServerUser>();

        foreach (var userSource in userSources)
        {
            try
            {
                var result = await GetOrCreateUserAsync(userSource, cancellationToken);

                if (result.User is not null)
                    users.Add(result.User);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get or create user {LoginName}. Applying user skipped.", userSource.UserName);
            }
        }

        return users.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Holds the per-identifier lock for the whole find-or-create, so two concurrent calls for
        // the same identity cannot both miss the lookup and both create a user. The returned
        // handle releases the lock when disposed at the end of the method.
        using var user = await _getOrCreateUserLock.LockAsync(userSource.UserIdentifier, cancellationToken);
        return await GetOrCreateUserAsyncUnsafe(userSource);
    }

    /// <summary>
    /// Must only be called while holding the lock for userSource.UserIdentifier; without it the
    /// lookups and the create are not atomic.
    /// </summary>
    private async Task<GetOrCreateUserResult> GetOrCreateUserAsyncUnsafe(IUserSource userSource)
    {
        var user = await _userDatabase.FindByUserIdentifierAsync(userSource.UserIdentifier);

        if (user is not null)
            return GetOrCreateUserResult.CreateExisting(user);

        // Falls back to a name lookup only after no user matched by identifier. A user with the
        // same name but a different identifier is reported as a conflict instead of creating a
        // second user with that name.
        user = await _userDatabase.FindByNameAsync(userSource.UserName);

        if (user is not null && user.UserIdentifier != userSource.UserIdentifier)
            return GetOrCreateUserResult.CreateFailedDueToConflictingUserName(user);

        return GetOrCreateUserResult.CreateNew(await CreateNewUserAsync(userSource));
    }

    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        return await FindAsync(userSource, cancellationToken) ?? throw new InvalidOperationException("User not found.");
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        var userSource = await ToViewModelUserAsync(manicTimeUser);
        ValidateUser(userSource);

        return await CreateUserAsync(userSource, cancellationToken);
    }

    /// <summary>
    /// Only a user with an administrative server role may unlock. The stored user is updated first,
    /// then its tokens are unlocked.
    /// </summary>
    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var currentUser = _timelineService.GetCurrentUser().GetCurrentUser() ?? throw new InvalidOperationException("Current user is null.");

        if (!await _serverRoleDatabase.HasAdministrativeServerRoles(currentUser.Id))
            throw new UnauthorizedAccessException();

        var serverUser = await EditAliasAsync(user, cancellationToken);
        await _tokenGenerator.UnlockUser(serverUser.Id, cancellationToken);

        return serverUser;
    }

    /// <summary>
    /// Unlike unlocking, this method does no role check of its own and does not change tokens. It
    /// only saves the given user data.
    /// </summary>
    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        return await EditAliasAsync(user, cancellationToken);
    }

    /// <summary>
    /// Passing null clears the primary team. A team id that does not exist throws without changing
    /// the user.
    /// </summary>
    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        var user = await _userDatabase.FindByIdAsync(userId);

        if (user is null)
            throw new EntityNotFoundException(nameof(ServerUser), userId.ToString());

        if (primaryTeamId is null)
        {
            user.PrimaryTeam = null;
        }
        else
        {
            var team = await _teamDatabase.FindByIdAsync(primaryTeamId.Value);

            if (team is null)
                throw new EntityNotFoundException(nameof(ManicTimeTeam), primaryTeamId.Value.ToString());

            user.PrimaryTeam = team;
        }

        // The user is saved only after the team has been resolved, so a missing team leaves the
        // stored user unchanged.
        await UpdateAsync(user);

        return user;
    }
}
