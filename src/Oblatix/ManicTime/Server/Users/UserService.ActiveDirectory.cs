/*
 * Refreshes stored user names, usernames and emails from Active Directory when the server uses
 * Windows authentication. Each user is resolved by its security id through the Windows user
 * finder, its directory details are fetched with a 30-second limit, and the record is saved only
 * if something changed. Users are processed one after another, awaiting each before the next.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

        foreach (var user in users)
        {
            await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

        // Windows users are looked up only under Windows authentication; for any other type the
        // finder is not used and the method returns without changes.
        var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
            ? _windowsUserFinder!.FindBySecurityId(user.UserKey)
            : null;

        if (windowsUser == null)
        {
            return;
        }

        // Returns null if details can't be fetched or the 30-second timeout cancels the lookup.
        // Later steps treat null details as "nothing new" and keep the stored name and email.
        var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        // A different non-null directory name falls through to the save below. Otherwise the save
        // is skipped only when the username matches and the directory email is missing or equal to
        // the stored one.
        if (userDetails?.Name != null && user.DisplayName != userDetails.Name)
        {
        }
        else if (user.Username == windowsUser.Username && (userDetails?.Email == null || user.Email == userDetails.Email))
        {
            return;
        }

        // Missing directory values fall back to the stored display name and email; the username
        // always comes from the Windows account and the user key stays the same.
        await _userDatabase
            .SaveAsync(user.Update(windowsUser.Username, userDetails?.Name ?? user.DisplayName, user.UserKey,
                    userDetails?.Email ?? user.Email),
                cancellationToken).ConfigureAwait(false);
    }
}
