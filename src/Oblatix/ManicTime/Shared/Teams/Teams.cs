using System.Globalization;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A member of a team; a membership tied to an environment has its id.
/// </summary>
public record TeamMember(int UserId, string? EnvironmentId = null, bool IsManager = false);

public record Team(int TeamId, string Name, TeamMember[] Members);

public record TeamSaved(Team Team);

/// <summary>
/// The teams; every save is published to the server's one TeamSaved observable.
/// </summary>
public class TeamDatabase(DocumentDatabase documentDatabase, IObserver<TeamSaved> teamSavedObserver)
{
    private const string DocumentName = "team";

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default) => documentDatabase.GetAllAsync<Team>(DocumentName, cancellationToken);

    /// <summary>
    /// Saves the team; a new team (id 0) gets the next free id.
    /// </summary>
    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default)
    {
        if (team.TeamId == 0)
        {
            team = team with { TeamId = await documentDatabase.GetNextIdAsync(DocumentName, cancellationToken).ConfigureAwait(false) };
        }

        await documentDatabase.SaveAsync(DocumentName, team.TeamId.ToString(CultureInfo.InvariantCulture), team, cancellationToken).ConfigureAwait(false);
        teamSavedObserver.OnNext(new TeamSaved(team));
        return team;
    }
}

public class TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
{
    /// <summary>
    /// The other members of the teams that the current user manages.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default)
    {
        var userId = userAccessor.User.UserId;
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return teams
            .Where(a => a.Members.Any(m => m.UserId == userId && m.IsManager))
            .SelectMany(a => a.Members)
            .Where(a => a.UserId != userId)
            .ToArray();
    }
}
