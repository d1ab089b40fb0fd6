/*
 * Two UserService operations. One renames Windows users that share a name, so that only one of
 * them keeps it. The other completes a password reset once the caller's secret matches the stored
 * reset secret. The reset decrypts the stored secret and encrypts the new token and cookie secret
 * through TripleDesCipher, so the cipher's key and IV must already be loaded. Both read users
 * through _userDatabase and save the changed copy back.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var task = Profiler.Task();

        var serverUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Groups Windows users by name, ignoring case. Only names held by two or more users are
        // processed.
        var userGroups = serverUsers
            .Where(a => a.UserType == "Windows")
            .GroupBy(a => a.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(a => a.Key, a => a.ToArray())
            .Where(a => a.Value.Length > 1);

        foreach (var (username, serverUsersOnName) in userGroups)
        {
            // The live Windows account is consulted only under Windows authentication, and only to
            // choose which duplicate keeps the name.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.Find(username)
                : null;

            // The user whose key matches the Windows account keeps the name. With no match, or no
            // account, the first user of the group keeps it.
            var activeUser = windowsUser != null
                ? serverUsersOnName.SingleOrDefault(a => a.UserKey == windowsUser.UserKey) ?? serverUsersOnName[0]
                : serverUsersOnName[0];

            var i = 0;
            foreach (var serverUser in serverUsersOnName.Where(a => a.UserId != activeUser.UserId))
            {
                // The first extra user gets "_old", the next "_old1", then "_old2". For example,
                // if "Ann" is kept, then "ann" and "ANN" become "ann_old" and "ANN_old1", each
                // keeping its own casing.
                var newUsername = $"{serverUser.Username}_old{(i == 0 ? "" : i.ToString())}";
                await _userDatabase
                    .SaveAsync(serverUser.Update(newUsername, serverUser.DisplayName, serverUser.UserKey, null), cancellationToken)
                    .ConfigureAwait(false);

                ApplicationLog.WriteInfo($"User with id {serverUser.UserId} renamed from {serverUser.Username} to {newUsername}.");
                i++;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(
        ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var task = Profiler.Task();

        // The reset secret, new password, token and cookie secret must all be present, or
        // ArgumentException is thrown.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var serverUsers = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
            cancellationToken).ConfigureAwait(false);

        var serverUser = serverUsers.SingleOrDefault();

        // Null for an unknown user and for a user with no pending reset.
        if (serverUser?.PasswordResetSecret == null)
        {
            return null;
        }

        var storedResetSecret = TripleDesCipher.Decrypt(serverUser.PasswordResetSecret);
        // FixedTimeEquals takes the same time wherever the bytes first differ, so timing doesn't
        // show how much of the secret matched.
        if (storedResetSecret == null ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(storedResetSecret),
                Encoding.UTF8.GetBytes(manicTimeUser.PasswordResetSecret)))
        {
            return null;
        }

        // Only the hash of the new password is stored, while the token and cookie secret are
        // stored encrypted.
        var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);

        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        // ResetPassword builds a changed copy, and the saved user is returned.
        var updatedUser = serverUser.ResetPassword(hashedPassword, token, cookieSecret);
        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }
}
