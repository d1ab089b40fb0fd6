using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    /// <summary>
    /// Users with no primary team, or whose team id is missing from teamById, are dropped rather
    /// than grouped under null.
    /// </summary>
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Shared.Users.ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);
            return user?.PrimaryTeamId != null ? teamById.GetValueOrDefault(user.PrimaryTeamId.Value) : null;
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team?> getPrimaryTeam)
    {
        // Grouping uses Team equality, so two different Team instances for the same team form
        // separate groups unless Team overrides equality.
        return from a in source
               let team = getPrimaryTeam(a)
               where team != null
               group a by team;
    }
}
