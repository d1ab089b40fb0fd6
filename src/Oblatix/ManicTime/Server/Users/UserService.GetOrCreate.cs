/*
 * Looks up the stored server user for a user source, creating one when none exists and keeping its
 * username in step with the source. The lookup and any create run under a lock keyed by user type
 * and key, so calls for the same identity are serialized. A new user is archived unless the active
 * user count is still below the licensed seat limit. The batch method feeds each source through
 * the single-user path in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken = default)
    {
        using var profilerTask = Profiler.Task("UserService.GetOrCreateUserAsync");
        using var _ = await this._getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // Get matching user.
        var usersResponse = await this._userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefault throws if more than one stored user shares the type and key. An empty
        // result gives null, which leads to the create path.
        var user = usersResponse.SingleOrDefault();
        if (user == null)
        {
            // This is an exact type comparison, so a subclass of ManicTimeUser is not rejected
            // here and gets created.
            if (userSource.GetType() == typeof(ManicTimeUser))
                throw new UserNotFoundException();

            using var profilerScope = Profiler.Task("CreateUser");
            // Materialize ad user details.
            var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
            // Missing details give an empty name and a null email, and a null username is stored
            // as empty.
            user = ServerUser.CreateNew(
                userType               : userSource.UserType,
                userKey                : userSource.UserKey,
                username               : userSource.Username ?? "",
                name                   : details?.Name ?? "",
                email                  : details?.Email
            );

            // New users are usually not licensed to avoid problems with
            // license violations. But if there are still seats available,
            // consume them.
            var hasAdditionalSeats = await this.IsUserCountBelowLicenseLimitAsync(cancellationToken)
                .ConfigureAwait(false);
            // With 5 seats and 5 active users the check returns false, so the new user is saved
            // archived.
            if (!hasAdditionalSeats)
                user = user.Archive();

            user = await this._userDatabase.SaveAsync(user, cancellationToken)
                .ConfigureAwait(false);

            return new GetOrCreateUserResult(user, isUserCreated: true);
        }
        else
        {
            // Update username if it doesn't match with the source.
            if (user.Username != (userSource.Username ?? ""))
            {
                // Only the username changes; the display name and key are kept as stored.
                user = await this._userDatabase.SaveAsync(
                        user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey, null),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(user, isUserCreated: false);
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task("UserService.GetOrCreateUsersAsync");

        var users = new List<ServerUser>();
        // Sources run one after another, so results keep input order. An exception from any source
        // ends the batch, although users saved before it stay stored.
        foreach (var userSource in userSources)
        {
            var result = await this.GetOrCreateUserAsync(userSource, cancellationToken)
                .ConfigureAwait(false);
            users.Add(result.ServerUser);
        }

        return users.ToArray();
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var license = this._licenseReader.GetLicenseStatus();
        var users = await this._userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken)
            .ConfigureAwait(false);
        // Archived users are not counted. Without a license status the limit is 1 seat, so only an
        // empty active set leaves room. With 3 seats and 2 active users this returns true.
        return users.Length < (license?.Metadata.Seats ?? 1);
    }
}
