/*
 * Represents a Windows account by its security id (the user key) and account name. Directory
 * details are fetched later through an optional injected delegate that takes the SID. The lookup
 * is limited by a timeout and returns null rather than failing when cancelled.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    private readonly Func<string, CancellationToken, Task<UserDetails?>>? _getUserDetailsBySidAsync;

    public string UserType => "Windows";
    public string UserKey { get; }
    public string Username { get; }

    public WindowsUser(string securityId, string username,
        Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;

        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    /// <summary>
    /// Builds the user from a Windows identity, using its SID string as the key and its account
    /// name as the username.
    /// </summary>
    public static WindowsUser Create(WindowsIdentity windowsIdentity,
        Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        if (windowsIdentity == null)
        {
            throw new ArgumentNullException(nameof(windowsIdentity));
        }

        // An identity with no user SID, such as an anonymous one, is rejected because the key
        // would be missing.
        if (windowsIdentity.User == null)
        {
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        }

        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    }

    /// <summary>
    /// Without a delegate no lookup is possible, so callers get null just as if the user had no
    /// details.
    /// </summary>
    public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_getUserDetailsBySidAsync == null)
        {
            return null;
        }

        try
        {
            // The linked source cancels when either the caller's token fires or the timeout
            // passes, e.g. 30 seconds in the Active Directory update.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(timeout);

            return await _getUserDetailsBySidAsync(UserKey, linkedCts.Token);
        }
        catch (TaskCanceledException ex)
        {
            // A cancellation that surfaces as TaskCanceledException is logged and turned into a
            // null result instead of being thrown.
            ApplicationLog.WriteError(ex);
        }

        return null;
    }
}
