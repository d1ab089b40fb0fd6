using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Keeps each user's primary team one of the teams the user is a direct member of.
/// </summary>
public class PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase)
{
    /// <summary>
    /// For every user that is not deleted: the primary team stays while it can be the user's
    /// primary team, else it is the first team that can, else none. Only users that change are
    /// saved.
    /// </summary>
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            var primaryTeam = teams.FirstOrDefault(a => a.TeamId == user.PrimaryTeamId && a.CanBePrimaryTeamForUser(user.UserId))
                ?? teams.FirstOrDefault(a => a.CanBePrimaryTeamForUser(user.UserId));
            if (primaryTeam?.TeamId != user.PrimaryTeamId)
            {
                await userDatabase.SaveAsync(user.SetPrimaryTeamId(primaryTeam?.TeamId), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
