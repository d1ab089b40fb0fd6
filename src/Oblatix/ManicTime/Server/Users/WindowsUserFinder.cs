/*
 * Finds Windows accounts by name or by security id and reads their display name and email from the
 * directory. Both lookups go through a shared step that maps a SID to an account name and builds a
 * WindowsUser. That step also gives each WindowsUser this finder's details method, so details can
 * be fetched later by SID. Detail lookups try the local machine first and then the domain, and log
 * errors instead of throwing them.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser? Find(string username)
        {
            // Names that already hold a domain part are kept as given: "CORP\alice" and
            // "alice@corp" stay unchanged, while "alice" gets the machine's NetBIOS domain in
            // front, followed by a backslash.
            var usernameInWindowsFormat = username.Contains('\\') || username.Contains('@')
                ? username
                : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;

            var ntAccount = new NTAccount(usernameInWindowsFormat);

            try
            {
                // Name-to-SID translation throws for unknown accounts; any SystemException from it
                // yields null, meaning not found.
                return FindByIdentityReference(
                    ntAccount.Translate(typeof(SecurityIdentifier)));
            }
            catch (SystemException)
            {
                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser? FindBySecurityId(string securityIdentifier)
        {
            // A malformed SID string throws from the SecurityIdentifier constructor, which is not
            // caught here; an SID with no matching account yields null.
            return FindByIdentityReference(
                new SecurityIdentifier(securityIdentifier));
        }

        [SupportedOSPlatform("windows")]
        public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            // Directory queries block, so they run on a thread-pool task; a token already
            // cancelled before the task starts gives a cancelled task.
            return Task.Run(() =>
            {
                try
                {
                    // Machine accounts are checked before domain accounts, so a local account's
                    // details win when both exist.
                    var contexts = new[]
                    {
                        ContextType.Machine,
                        ContextType.Domain
                    };

                    foreach (var context in contexts)
                    {
                        // Cancellation is checked around each blocking query; the exception it
                        // throws is caught below, so cancellation inside the loop ends in a null
                        // result.
                        cancellationToken.ThrowIfCancellationRequested();

                        var userDetails = GetUserDetails(securityIdentifier, context);

                        cancellationToken.ThrowIfCancellationRequested();

                        // A result without a name counts as a miss and the next context is tried;
                        // if none has a name, null is returned.
                        if (userDetails?.Name != null)
                        {
                            return userDetails;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including cancellation, is logged and gives null instead of
                    // failing the caller.
                    ApplicationLog.WriteError(ex);
                }

                return null;
            }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private UserDetails? GetUserDetails(string sid, ContextType contextType)
        {
            try
            {
                using var context = new PrincipalContext(contextType);

                // Errors here, such as a domain that can't be reached, are logged and return null,
                // so the caller moves on to the next context.
                var userPrincipal = UserPrincipal.FindByIdentity(context, sid);
                if (userPrincipal != null)
                {
                    // The display name falls back to the account name; the email may be null.
                    return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
        {
            try
            {
                // Translation to an account name is what tests that the SID exists; an unmapped
                // SID throws and returns null below.
                var userAccount =
                    identityReference.Translate(typeof(NTAccount));

                // The SID string becomes the user key and the translated account name becomes the
                // username.
                return new WindowsUser(
                    identityReference.ToString(),
                    userAccount.Value,
                    getUserDetailsBySidAsync: GetUserDetailsAsync);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
