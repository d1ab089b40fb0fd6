/*
 * Tests admin UI endpoints against a test server started on a fresh temporary data folder, which
 * can be seeded with settings.json. Users are created and locked through a separate test container
 * opened on the same data folder. Requests sent without credentials are expected to get admin
 * access, while the user "plain" with password "pw" is refused or limited. Each test instance owns
 * its server and disposes it. Tests that need other settings build a nested instance through the
 * private constructor.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class AdminPagesTests : IDisposable
{
    private readonly TestServer _server;

    public AdminPagesTests() : this(null)
    {
    }

    private AdminPagesTests(string? settingsJson)
    {
        _server = Start(settingsJson);
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task License_page_is_empty_without_a_license_and_stops_at_the_hidden_table()
    {
        // The user has to exist so that the requests made as plain can sign in.
        await CreateUserAsync("plain");

        // With no license stored, both callers get an empty reply.
        Assert.Equal(HttpStatusCode.NoContent, (await _server.SendAsync(HttpMethod.Get, "ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _server.SendAsync(HttpMethod.Get, "ui-api/license", "plain", "pw")).StatusCode);
        // Without credentials, checking or saving a license is expected to fail with a server
        // error.
        Assert.Equal(HttpStatusCode.InternalServerError, (await _server.SendAsync(HttpMethod.Get, "ui-api/license/check?licenseName=a&licenseKey=b")).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await _server.SendAsync(HttpMethod.Post, "ui-api/license", json: "{\"licenseType\":\"trial\"}")).StatusCode);

        var check = await _server.SendAsync(HttpMethod.Get, "ui-api/license/check?licenseName=a&licenseKey=b", "plain", "pw");
        // As plain, the check returns a body whose errorMessage is absent or null.
        Assert.Null((string?)JObject.Parse(await check.Content.ReadAsStringAsync())["errorMessage"]);
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Post, "ui-api/license", "plain", "pw", "{\"licenseType\":\"trial\"}")).StatusCode);
    }

    [Fact]
    public async Task Screenshot_settings_are_saved_and_disabling_keeps_the_rest()
    {
        await CreateUserAsync("plain");
        // All three settings come from the query string in one post.
        await _server.SendAsync(HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=5");
        Assert.Equal(new JObject { ["enabled"] = true, ["dir"] = "/shots", ["keepDays"] = 5 }, await GetJsonAsync("ui-api/screenshotsSettings"));

        // Sending only screenshotsEnabled=false must leave the folder and the day count untouched.
        await _server.SendAsync(HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=false");
        Assert.Equal(new JObject { ["enabled"] = false, ["dir"] = "/shots", ["keepDays"] = 5 }, await GetJsonAsync("ui-api/screenshotsSettings"));

        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Get, "ui-api/screenshotsSettings", "plain", "pw")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=true", "plain", "pw")).StatusCode);
    }

    [Fact]
    public async Task Under_open_id_connect_screenshot_settings_show_only_enabled_and_are_not_saved()
    {
        // Settings come from settings.json, which is written before the server starts.
        using var test = new AdminPagesTests("{\"authenticationType\":\"OpenIdConnect\",\"screenshots\":{\"Enabled\":true,\"Dir\":\"/shots\",\"KeepDays\":5}}");
        await test._server.SendAsync(HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=false");

        // The post was ignored, since enabled is still true, and only enabled is shown, with dir
        // and keepDays null.
        Assert.Equal(new JObject { ["enabled"] = true, ["dir"] = null, ["keepDays"] = null }, await test.GetJsonAsync("ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task Setup_checks_client_users_and_gives_the_deployment_file()
    {
        await CreateUserAsync("plain");
        await CreateUserAsync("locked");
        using (var container = TestContainer.Create(_server.DataDir))
        {
            await container.GetRequiredService<IUserService>().LockUserAsync(new ManicTimeUser("locked", lockSecret: "lock"));
        }

        Assert.Equal(HttpStatusCode.NoContent, (await _server.SendAsync(HttpMethod.Get, "ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Get, "ui-api/setup", "plain", "pw")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Post, "ui-api/setup", "plain", "pw")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Get, "ui-api/setup/checkUser?clientPassword=pw&clientUsername=plain", "plain", "pw")).StatusCode);
        // "Plain" matches the stored "plain", so usernames are compared ignoring case here.
        Assert.Equal(ClientValidStatus.Valid, await CheckUserAsync(_server, "Plain"));
        Assert.Equal(ClientValidStatus.Locked, await CheckUserAsync(_server, "locked"));
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(_server, "nobody"));
        // An empty username is reported Invalid rather than failing.
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(_server, ""));

        var response = await _server.SendAsync(HttpMethod.Post, "ui-api/setup");
        var body = await response.Content.ReadAsStringAsync();
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        // The body is expected to equal a JSON object holding the server URL and _override set to
        // forbid.
        Assert.Equal(new JObject { ["server"] = new JObject { ["url"] = _server.Url }, ["_override"] = "forbid" }, JObject.Parse(body));
        // Checks for two-space indentation; line endings are normalized first so the check holds
        // on any system.
        Assert.Contains("\n  \"server\"", body.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task Under_windows_authentication_a_domain_user_is_checked_on_windows_only()
    {
        using var test = new AdminPagesTests("{\"authenticationType\":\"Windows\"}");

        // Both the domain form and a bare name are expected to come back Invalid in this data
        // folder.
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(test._server, @"DOM\name"));
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(test._server, "name"));
    }

    private static TestServer Start(string? settingsJson)
    {
        // A new, uniquely named folder for each server keeps tests from sharing data.
        var dataDir = Directory.CreateTempSubdirectory("server-tests").FullName;
        if (settingsJson != null)
        {
            File.WriteAllText(Path.Combine(dataDir, "settings.json"), settingsJson);
        }

        return new TestServer(dataDir);
    }

    private static async Task<ClientValidStatus> CheckUserAsync(TestServer server, string clientUsername)
    {
        // Escaping keeps characters such as the backslash of a domain name intact in the query.
        var response = await server.SendAsync(HttpMethod.Get, "ui-api/setup/checkUser?clientPassword=pw&clientUsername=" + Uri.EscapeDataString(clientUsername));
        // The reply body is the status as an integer, cast to ClientValidStatus.
        return (ClientValidStatus)int.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task CreateUserAsync(string name)
    {
        using var container = TestContainer.Create(_server.DataDir);
        var users = container.GetRequiredService<IUserService>();
        // Every test user gets the password "pw", which the requests send.
        await users.CreateUserAsync(users.CreateUserSource(name, password: "pw"), default);
    }

    private async Task<JObject> GetJsonAsync(string path)
    {
        // Sent without credentials.
        return JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, path)).Content.ReadAsStringAsync());
    }
}
