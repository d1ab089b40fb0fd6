/*
 * Manages built-in ManicTime users: it creates them, changes their email, deactivates them and
 * checks which operations one user may perform on another. A new user passes through three steps:
 * the source is cast to a ManicTimeUser, the username and password are validated, and the user is
 * stored with a hashed password and encrypted secrets. The existing-user methods first reload the
 * user by id from the user database, so they work on stored state rather than on the object the
 * caller passed in. Deactivation archives the user and then deletes the user's work time settings
 * and timelines.
 */
using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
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
    /// <summary>
    /// Resolved from the service provider when the service is constructed, so construction throws
    /// if no LicenseStatusProvider is registered.
    /// </summary>
    private readonly LicenseStatusProvider _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
    // The _getOrCreateUserLock.LockAsync() serves as an atomization mechanism for GetOrCreateUserAsync() operations,
    // by allowing only one call of GetOrCreateUserAsync() at a time, with a specific userSource.UserIdentifier.
    // Calling LockAsync with different userSource.UserIdentifier leads to different locks, so several calls with
    // different userSource.UserIdentifier can be in progress at the same time.
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(enableDebugLogging: true);

    /// <summary>
    /// Every user in this service is editable, so this is hard-wired to true.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// Public create path: the source must be a ManicTimeUser and must pass ValidateUser before
    /// anything touches the database.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        var userSource = await ToViewModelUserAsync(manicTimeUser);
        ValidateUser(userSource);

        return await CreateUserAsync(userSource, cancellationToken);
    }

    /// <summary>
    /// Only built-in users carry the password and secrets that a new user needs.
    /// </summary>
    private Task<ManicTimeUser> ToViewModelUserAsync(IUserSource userSource)
    {
        // The conversion is synchronous and only wrapped in a task; any other IUserSource
        // implementation throws an ArgumentException here.
        return Task.FromResult(userSource as ManicTimeUser ?? throw new ArgumentException("Only built-in users can be created.", nameof(userSource)));
    }

    private static void ValidateUser(ManicTimeUser user)
    {
        // The username must contain a non-whitespace character, but the password only has to be
        // non-empty. For example, a password of " " passes, while a username of " " is refused.
        if (string.IsNullOrWhiteSpace(user.Username) || string.IsNullOrEmpty(user.Password))
        {
            throw new ArgumentException("CreateUser arguments are missing.");
        }
    }

    /// <summary>
    /// A name that is taken, by a deleted user too, is refused. The password is stored hashed,
    /// the token and cookie secret encrypted.
    /// </summary>
    private async Task<ServerUser> CreateUserAsync(ManicTimeUser user, CancellationToken cancellationToken)
    {
        // The duplicate check matches on user type and key rather than on the username shown in
        // the message, and it includes users marked as deleted, so a deactivated account's key
        // cannot be reused.
        var existing = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(user.UserType, user.UserKey) with { IncludeMarkedAsDeleted = true }, cancellationToken)
            .ConfigureAwait(false);
        if (existing.Length > 0)
        {
            throw new InvalidOperationException($"User name {user.Username} is already taken.");
        }

        // The display name falls back to the username. A null token or cookie secret stays null
        // instead of being encrypted. On the public path, ValidateUser has already refused a null
        // or empty password before HashPassword is called.
        var newUser = ServerUser.CreateNew(user.UserType, user.UserKey, user.Username, user.DisplayName ?? user.Username, null)
            .ResetPasswordHard(
                _passwordHasher.HashPassword(user.Password!),
                user.Token == null ? null : TripleDesCipher.Encrypt(user.Token),
                user.CookieSecret == null ? null : TripleDesCipher.Encrypt(user.CookieSecret));
        // Returns whatever SaveAsync returns, not newUser, so callers get the stored form of the
        // user.
        return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerUser> GetByIdAsync(int userId, CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
        // Throws UserNotFoundException when no user has the id. SingleOrDefault would also throw
        // if the query returned more than one row.
        return users.SingleOrDefault() ?? throw new UserNotFoundException();
    }

    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null,
        string? token = null, string? cookieSecret = null,
        string? lockSecret = null, string? passwordResetSecret = null)
    {
        // No validation happens here; the values are checked only when the source is passed to
        // CreateUserAsync.
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret,
            passwordResetSecret);
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        var user = await GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
        // Only the email changes; the username, display name and key are written back as loaded.
        await _userDatabase.SaveAsync(user.Update(user.Username, user.DisplayName, user.UserKey, email), cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var user = await GetByIdAsync(serverUser.UserId, cancellationToken).ConfigureAwait(false);
        // The archived state and the removed password reset are saved before any references are
        // removed. If the later cleanup fails, the user stays archived with some timelines or
        // settings left in place.
        user = await _userDatabase.SaveAsync(user.Archive().RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        // Deactivation is logged in the application log.
        ApplicationLog.WriteInfo($"User with id {user.UserId} deactivated.");
        await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
        return user;
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        // Reloading the user means the check uses stored data rather than the caller's copy. The
        // result is looked up by that user's id in the map built for this single user.
        user = await GetByIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        var operations = await GetServerUserOperations(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
        return operations[user.UserId].Contains(serverUserOperation);
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Runs in order: work time settings are deleted first, then timelines, both keyed only by
        // user id.
        await DeleteWorkTimeSettingsAsync(serverUser.UserId, cancellationToken).ConfigureAwait(false);
        await DeleteUserTimelinesAsync(serverUser.UserId, cancellationToken).ConfigureAwait(false);
    }
}
