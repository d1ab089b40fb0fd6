/*
 * Looks up server users by user type and key, records a password-reset request on a stored user,
 * and works out which operations the current user may perform on each user in a set. The first two
 * methods query the user database and expect at most one match. The reset path saves the changed
 * user and returns what was stored. The operations method reads settings and the licence check
 * once and shares one builder across all users.
 */
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Autofac.Features.Indexed;
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task("UserService.GetAsync");

        // SingleOrDefault throws if the type-and-key query matches more than one user, and yields
        // the default when none match.
        return (await _userDatabase
            .GetAsync(
                UserDatabaseQuery.All
                    .WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
                cancellationToken)
            .ConfigureAwait(false))
            .SingleOrDefault();
    }

    /// <inheritdoc />
    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task("UserService.ForgetPasswordAsync");

        // Both reset values are required up front, so an incomplete request fails before any
        // database work.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
        {
            throw new ArgumentException("ForgetPassword arguments are missing.");
        }
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();

        // Unknown users and users with a lock secret get null, and nothing is saved.
        if (user == null || !string.IsNullOrEmpty(user.LockSecret))
        {
            return null;
        }

        // The reset secret is encrypted before it reaches the user object, and the user returned
        // by ForgetPassword is what gets saved.
        var newUser = user.ForgetPassword(
            TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret),
            manicTimeUser.PasswordResetDate.Value);
        return await _userDatabase.SaveAsync(
            newUser,
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetServerUserOperations(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot(forceRefresh: false).AuthenticationType();
        // Settings and licence state are read once per call, not once per user, so every user in
        // the result is judged against the same snapshot.
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
            authenticationType,
            currentUserId,
            isUserCountBelowLicenseLimit));

        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(x => x.UserId, usersOperationBuilder.GetAllowedOperations);
    }
}
