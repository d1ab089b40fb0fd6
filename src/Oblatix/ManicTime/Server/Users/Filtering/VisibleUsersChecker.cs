/*
 * Decides which server users the current user may see, either from a given list of ids or from all
 * users. It uses tenant settings, the current user, the authorization token and team membership.
 * Multitenant mode and a request for only oneself are answered without a database call. Otherwise
 * the users are loaded and returned whole if the token allows viewing other users' reports; if
 * not, they are cut down to the caller plus team members the caller is authorized for.
 */
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    /// <returns>All users visible to current user</returns>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        // Passing null means no id filter, so every user in the database is a candidate.
        var users = await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        return users;
    }

    /// <summary>
    ///     Returns users visible to current user from specified user identifiers.
    /// </summary>
    /// <returns>Users visible to current user</returns>
    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck,
        CancellationToken cancellationToken = default)
    {
        // An empty id array returns an empty result at once, while null means all users. The
        // null-conditional makes a null array skip this branch.
        if (userIdsToCheck?.Length == 0)
        {
            return new ServerUser[0];
        }

        // With multitenancy on, only the current user is ever visible: returned if no filter was
        // given or the filter contains that user's id, otherwise nothing.
        if (_multitenancySettings.Enabled)
        {
            return userIdsToCheck == null
                   || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ? new[] { _userAccessor.User }
                : new ServerUser[0];
        }

        // Shortcut: asking only for oneself, e.g. ids [7] when the current user is 7, returns the
        // current user object with no database or permission lookups.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            return new[] { _userAccessor.User };
        }

        // Loads the candidates before any permission check, so ids that don't exist simply drop
        // out of the result.
        var users = userIdsToCheck == null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        // A global ViewOtherUsersReports permission returns every loaded user unfiltered.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewOtherUsersReports))
        {
            return users;
        }

        // Without the global permission, visibility falls back to team members for whom the caller
        // holds ViewOtherUsersReports.
        var otherTeamMembers = await _teamMembersChecker
            .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewOtherUsersReports, cancellationToken)
            .ConfigureAwait(false);

        // The caller's own id is always added, so a user with no team permissions still sees
        // themselves if they were among the loaded users.
        var returnUserIds = otherTeamMembers.Select(a => a.UserId)
            .Append(_userAccessor.User.UserId)
            .ToHashSet();

        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
