/*
 * Stores server users as documents named "user", keyed by their numeric id as text. Reads load
 * every user and keep the ones a UserDatabaseQuery matches. Saves run one at a time and give a new
 * user the next id from DocumentDatabase.GetNextIdAsync.
 */
using System.Globalization;
using System.Linq;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the user; a new user (id 0) gets the next free id.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
}

/// <summary>
/// Which users a query gives: by default every user that is not marked deleted, archived ones
/// included.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public bool IncludeArchived { get; init; } = true;

    public bool IncludeMarkedAsDeleted { get; init; }

    public string? UserType { get; init; }

    public string? UserKey { get; init; }

    public int[]? UserIds { get; init; }

    /// <summary>
    /// Returns a changed copy, so the original query, such as the shared All, stays as it was.
    /// </summary>
    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    /// <summary>
    /// A null filter lets every user through, while UserIds set to an empty array lets none through
    /// because Contains is then always false. With the defaults, a deleted user is refused and an
    /// archived one is kept.
    /// </summary>
    public bool Matches(ServerUser user)
    {
        return (IncludeArchived || !user.Archived)
            && (IncludeMarkedAsDeleted || !user.Deleted)
            && (UserType == null || user.UserType == UserType)
            && (UserKey == null || user.UserKey == UserKey)
            && (UserIds == null || UserIds.Contains(user.UserId));
    }
}

public class UserDatabase(DocumentDatabase documentDatabase) : IUserDatabase
{
    private const string DocumentName = "user";
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
    {
        var users = await documentDatabase.GetAllAsync<ServerUser>(DocumentName, cancellationToken).ConfigureAwait(false);
        return users.Where(query.Matches).ToArray();
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        // One save at a time, so two new users cannot take the same id.
        await _saveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (user.UserId == 0)
            {
                // The caller must use the returned user, since only the copy made by with carries
                // the new id.
                user = user with { UserId = await documentDatabase.GetNextIdAsync(DocumentName, cancellationToken).ConfigureAwait(false) };
            }

            // The key is the invariant id text, such as "12", which GetNextIdAsync casts back to a
            // number.
            await documentDatabase.SaveAsync(DocumentName, user.UserId.ToString(CultureInfo.InvariantCulture), user, cancellationToken).ConfigureAwait(false);
            return user;
        }
        finally
        {
            // Released in finally, so a failed save does not block later ones.
            _saveLock.Release();
        }
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// No ids gives an empty list to match and so no users.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) => GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
}
