/*
 * The user operations the server offers. They cover creating and finding users from an
 * IUserSource, locking, unlocking and resetting passwords of built-in users, deactivation and
 * deletion, primary team and mail error updates, Active Directory name refreshes, and cleanup of
 * duplicate names, deleted-user references and expired password resets. UserService implements it
 * across partial files.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    bool CanEditUsers { get; }

    /// <summary>
    /// FirstAdministratorStartupService passes a source made by CreateUserSource and uses the
    /// returned user's Username for the administrators role.
    /// </summary>
    Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken);

    /// <summary>
    /// Only the username is required; every other argument defaults to null.
    /// </summary>
    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null,
        string? token = null, string? cookieSecret = null,
        string? lockSecret = null, string? passwordResetSecret = null);

    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);

    Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken);

    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);

    Task Delete(int userId, CancellationToken cancellationToken);

    Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken);

    /// <summary>
    /// Stores the reset secret and date of a built-in user that is not locked; null for an
    /// unknown or locked user.
    /// </summary>
    Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    /// <summary>
    /// The operations an administrator with the given id may run on each user, by user id.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetServerUserOperations(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken);

    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default);

    Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default);

    Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default);

    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames all but one of each set of Windows users whose names are equal ignoring case.
    /// </summary>
    Task RenameDuplicateUsernames(CancellationToken cancellationToken);

    /// <summary>
    /// The implementation returns null for an unknown user, a user without a pending reset, or a
    /// reset secret that differs from the stored one.
    /// </summary>
    Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    /// <summary>
    /// The implementation returns null when the user is unknown, not locked, or the lock secret
    /// differs. It throws ArgumentException when the lock secret, password, token or cookie secret
    /// is empty.
    /// </summary>
    Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);

    /// <summary>
    /// Sets a new password without checking any secret, and returns null only for an unknown user.
    /// </summary>
    Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    /// <summary>
    /// The implementation returns null for an unknown user id.
    /// </summary>
    Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken);

    /// <summary>
    /// Throws for an unknown id, a user that isn't built-in, or a user without a lock secret.
    /// </summary>
    Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken);

    Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken);

    Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken);
}
