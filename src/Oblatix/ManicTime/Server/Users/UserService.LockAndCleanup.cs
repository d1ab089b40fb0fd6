/*
 * Adds user upkeep to the user service: locking one stored user with an encrypted secret, plus two
 * sweeps of the user database. One sweep removes references held by deleted users; the other
 * clears password resets older than a day. Each method queries _userDatabase, picks matching
 * records and saves changes back one record at a time, all under a profiler scope.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.LockUserAsync");

        var manicTimeUser = (ManicTimeUser)user;
        // A null or empty LockSecret is rejected before any database access.
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret)) throw new ArgumentException("LockUser arguments are missing.");

        var queryResult = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefault throws if several users share this type and key; when none matches, null
        // is returned without saving.
        var currentUser = queryResult.SingleOrDefault();

        if (currentUser == null) return null;

        // The secret is stored encrypted, and the locked user returned is the one SaveAsync hands
        // back.
        var lockedUser = currentUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
        return await _userDatabase.SaveAsync(lockedUser, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

        // The query opts into users marked as deleted, so the Deleted filter below has records to
        // match.
        var queryResult = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken)
            .ConfigureAwait(false);
        var deletedUsers = queryResult.Where(a => a.Deleted);

        foreach (var deletedUser in deletedUsers)
        {
            await RemoveAllUserReferencesAsync(deletedUser, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

        var queryResult = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken)
            .ConfigureAwait(false);

        var usersWithExpiredPasswordReset = queryResult.Where(a =>
        {
            if (a.PasswordResetSecret != null)
            {
                if (a.PasswordResetDate.HasValue)
                {
                    var now = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);
                    // A reset is expired once more than one full day has passed, e.g. 25 hours
                    // gives TotalDays ≈ 1.04 and is cleared, while 23 hours is kept.
                    return now.Subtract(a.PasswordResetDate.Value).TotalDays > 1;
                }

                // A secret with no recorded date always counts as expired.
                return true;
            }

            return false;
        });

        foreach (var serverUser in usersWithExpiredPasswordReset)
        {
            // Each cleared user is saved in turn, awaiting one save before starting the next.
            await _userDatabase.SaveAsync(serverUser.RemoveResetPassword(), cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
