/*
 * More UserService operations that each change one stored user: unlocking a locked built-in user
 * with its lock secret, setting a password without any secret, changing the primary team, and
 * recording a mail error. Each finds the user through _userDatabase, builds a changed copy with a
 * ServerUser method, saves it and returns what the save returns. Unlock and hard reset hash the
 * new password and encrypt the token and cookie secret with TripleDesCipher.
 */
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.UnlockUserAsync"))
			{
				// Any IUserSource that isn't a ManicTimeUser throws InvalidCastException here.
				var manicTimeUser = (ManicTimeUser)user;

				// All four values are needed, because the unlock also sets a new password, token
				// and cookie secret.
				if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
					string.IsNullOrEmpty(manicTimeUser.Password) ||
					string.IsNullOrEmpty(manicTimeUser.Token) ||
					string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				{
					throw new ArgumentException("UnlockUser arguments are missing.");
				}

				var existing = await _userDatabase
					.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
					.ConfigureAwait(false);

				var existingUser = existing.SingleOrDefault();
				// Null for an unknown user or a user that isn't locked.
				if (existingUser == null || existingUser.LockSecret == null)
				{
					return null;
				}

				// The stored secret is decrypted before comparing. If the stored value can't be
				// decrypted, Decrypt throws.
				if (!LockSecretsMatch(TripleDesCipher.Decrypt(existingUser.LockSecret), manicTimeUser.LockSecret))
				{
					return null;
				}

				// Only the hash of the new password is kept.
				var hashPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
				var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
				var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

				// Unlock builds the changed copy, and the saved user is returned.
				var saveUser = existingUser.Unlock(hashPassword, token, cookieSecret);
				return await _userDatabase.SaveAsync(saveUser, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.ResetPasswordHardAsync"))
			{
				// No reset or lock secret is checked here; only the new password, token and cookie
				// secret are required.
				if (string.IsNullOrEmpty(manicTimeUser.Password) ||
					string.IsNullOrEmpty(manicTimeUser.Token) ||
					string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				{
					throw new ArgumentException("ResetPasswordHard arguments are missing.");
				}

				var existingUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
					.ConfigureAwait(false);

				var existingUser = existingUsers.SingleOrDefault();
				if (existingUser == null)
				{
					// Null only when the type and key match no user.
					return null;
				}
				var hashPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
				var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
				var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

				var saveUser = existingUser.ResetPasswordHard(hashPassword, token, cookieSecret);
				return await _userDatabase.SaveAsync(saveUser, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<ServerUser> SetPrimaryTeamAsync(
			int userId,
			int? primaryTeamId,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.SetPrimaryTeamAsync"))
			{
				var existingUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken)
					.ConfigureAwait(false);

				var existingUser = existingUsers.SingleOrDefault();

				if (existingUser == null)
				{
					return null;
				}

				// A null primaryTeamId is passed through to SetPrimaryTeamId.
				var newUser = existingUser.SetPrimaryTeamId(primaryTeamId);

				return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.SetMailErrorAsync"))
			{
				var existingUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken)
					.ConfigureAwait(false);

				// SingleOrDefault throws if the single id ever matched more than one user.
				var existingUser = existingUsers.SingleOrDefault();

				if (existingUser == null)
				{
					throw new ArgumentException($"User with id {userId} could not be found.");
				}

				// Only built-in users can carry a mail error.
				if (existingUser.UserType != "ManicTime")
				{
					throw new InvalidOperationException("Invalid user type");
				}

				// A user without a lock secret is rejected before the error is saved.
				if (string.IsNullOrEmpty(existingUser.LockSecret))
				{
					throw new InvalidOperationException("Invalid user active status.");
				}

				existingUser = existingUser.SetMailError(mailError);
				await _userDatabase.SaveAsync(existingUser, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Compares the UTF-16 bytes of both strings in time that doesn't depend on where they
		/// first differ. Two nulls count as equal, and one null does not. For example, "ab" and
		/// "ab" are 4 bytes each and match, while strings of different lengths return false.
		/// </summary>
		private static bool LockSecretsMatch(string expected, string actual)
		{
			if (expected == null || actual == null)
			{
				return expected == actual;
			}

			return CryptographicOperations.FixedTimeEquals(
				MemoryMarshal.AsBytes(expected.AsSpan()),
				MemoryMarshal.AsBytes(actual.AsSpan()));
		}
	}
}
