/*
 * Tests how users get a primary team. A startup service assigns the team once services start,
 * moves it when a saved team drops a user, and does nothing more after services stop. A separate
 * grouping helper is tested without a container. The service works in the background, so the tests
 * poll the user database rather than reading the value right after StartAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class PrimaryTeamTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own container and
    /// databases, which Dispose releases.
    /// </summary>
    private readonly Autofac.Extensions.DependencyInjection.AutofacServiceProvider _container = TestContainer.Create();

    private TeamDatabase Teams => _container.GetRequiredService<TeamDatabase>();

    public void Dispose() => _container.Dispose();

    [Fact]
    public async Task After_the_start_a_direct_member_gets_the_team_as_primary_team()
    {
        var member = await CreateUserAsync("member");
        var environmentMember = await CreateUserAsync("device");
        // The second member carries an environment id, and the test expects that member never to
        // receive a primary team.
        var team = await Teams.SaveAsync(new Team(0, "A", [new TeamMember(member.UserId), new TeamMember(environmentMember.UserId, "environment-1")]));

        await StartAsync();

        // StartAsync does not wait for the assignment, so the test polls for up to twenty seconds.
        Assert.Equal(team.TeamId, await WaitForPrimaryTeamAsync(member, team.TeamId, TimeSpan.FromSeconds(20)));
        Assert.Null(await GetPrimaryTeamAsync(environmentMember));
    }

    [Fact]
    public async Task A_saved_team_that_drops_a_user_moves_its_primary_team_and_stopping_ends_the_updates()
    {
        var both = await CreateUserAsync("both");
        var single = await CreateUserAsync("single");
        var first = await Teams.SaveAsync(new Team(0, "A", [new TeamMember(both.UserId), new TeamMember(single.UserId)]));
        var second = await Teams.SaveAsync(new Team(0, "B", [new TeamMember(both.UserId)]));
        var users = _container.GetRequiredService<IUserService>();
        await users.SetPrimaryTeamAsync(both.UserId, first.TeamId, default);
        await users.SetPrimaryTeamAsync(single.UserId, first.TeamId, default);
        await StartAsync();

        // Emptying team A moves 'both' to B, the only other team it belongs to. 'single' has no
        // other team, so its primary team must become null.
        await Teams.SaveAsync(first with { Members = [] });

        Assert.Equal(second.TeamId, await WaitForPrimaryTeamAsync(both, second.TeamId, TimeSpan.FromSeconds(5)));
        // Passing null as the expected value works because WaitForPrimaryTeamAsync compares the
        // stored value with teamId, including null.
        Assert.Null(await WaitForPrimaryTeamAsync(single, null, TimeSpan.FromSeconds(5)));

        // After the services stop, emptying B must not touch 'both'. The two-second delay gives
        // any late update time to show before the check.
        await _container.GetRequiredService<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(10), default);
        await Teams.SaveAsync(second with { Members = [] });
        await Task.Delay(TimeSpan.FromSeconds(2));
        Assert.Equal(second.TeamId, await GetPrimaryTeamAsync(both));
    }

    [Fact]
    public void Items_are_grouped_by_their_users_primary_team_and_those_without_one_are_dropped()
    {
        var teamA = new Team(1, "A", []);
        var teamB = new Team(2, "B", []);
        // User 4 has no primary team, and user 5 points at team 9, which is missing from the
        // dictionary. Both must be left out of the groups.
        var users = new[] { new ServerUser { UserId = 1, PrimaryTeamId = 1 }, new ServerUser { UserId = 2, PrimaryTeamId = 2 }, new ServerUser { UserId = 3, PrimaryTeamId = 1 }, new ServerUser { UserId = 4 }, new ServerUser { UserId = 5, PrimaryTeamId = 9 } };

        var groups = users.GroupByPrimaryTeam(a => a, new Dictionary<int, Team> { [1] = teamA, [2] = teamB }).ToArray();

        Assert.Equal([teamA, teamB], groups.Select(a => a.Key));
        // Users 1 and 3 share team A and keep their input order inside the group.
        Assert.Equal([1, 3], groups[0].Select(a => a.UserId));
        Assert.Equal([2], groups[1].Select(a => a.UserId));
    }

    private Task StartAsync() => _container.GetRequiredService<StartupServiceController>().StartAllServicesAsync(default);

    private Task<ServerUser> CreateUserAsync(string name) => _container.GetRequiredService<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", name, name, name, null));

    private async Task<int?> GetPrimaryTeamAsync(ServerUser user)
    {
        return (await _container.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(user.UserId))).Single().PrimaryTeamId;
    }

    /// <summary>
    /// Reads the stored value every 200 ms until it equals teamId or the timeout passes, then reads
    /// once more. On timeout the caller's assertion therefore shows the actual stored value.
    /// </summary>
    private async Task<int?> WaitForPrimaryTeamAsync(ServerUser user, int? teamId, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (await GetPrimaryTeamAsync(user) != teamId && DateTime.UtcNow < until)
        {
            await Task.Delay(200);
        }

        return await GetPrimaryTeamAsync(user);
    }
}
