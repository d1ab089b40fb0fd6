using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
    {
        // Only direct memberships count; a membership tied to an environment cannot make the team
        // primary.
        return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
    }
}
