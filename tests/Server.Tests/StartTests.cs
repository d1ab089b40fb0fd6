/*
 * Covers start-up plumbing: a TestServer answering HTTP and then shutting down, GlobalAppSettings
 * writing committed updates to the data folder and notifying subscribers, and the one-line JSON
 * form of the console writer. Each test builds its own server or temporary folder, so no state is
 * shared between them.
 */
using System.Net;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;

namespace Server.Tests;

public class StartTests
{
    [Fact]
    public async Task Server_starts_on_its_url_answers_and_stops()
    {
        var server = new TestServer();
        // Any unmapped path must return 404, which shows the pipeline answers. Starting the server
        // also creates Server.db in its data folder.
        var response = await server.Client.GetAsync("/no-such-page");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.True(File.Exists(Path.Combine(server.DataDir, "Server.db")));

        server.Dispose();
        using var client = new HttpClient();
        // Dispose stops the listener, so a new client's request to the same URL fails to connect.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(server.Url + "/no-such-page"));
    }

    [Fact]
    public async Task Settings_committed_by_an_updater_are_read_by_a_new_instance()
    {
        var dataDir = Directory.CreateTempSubdirectory("server-tests").FullName;
        var settings = new GlobalAppSettings(dataDir);
        var notified = new List<string?>();
        using var subscription = settings.Subscribe(a => notified.Add(a.Get<string>("a.b")));
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("a.b", "value");
            // Set only stages the value, and the snapshot lacks it until CommitAsync runs.
            Assert.Null(settings.GetSnapshot().Get<string>("a.b"));
            await updater.CommitAsync();
        }

        // This updater is disposed without CommitAsync, so its value must be neither stored nor
        // sent to subscribers.
        using (var updater = await settings.GetUpdaterAsync())
        {
            updater.Set("a.b", "not committed");
        }

        // A new instance on the same folder reads the committed value from disk. The subscriber
        // saw exactly one change, the committed one.
        Assert.Equal("value", new GlobalAppSettings(dataDir).GetSnapshot().Get<string>("a.b"));
        Assert.Equal(["value"], notified);
    }

    [Fact]
    public void Json_console_output_joins_continued_lines_and_keeps_only_out_and_error()
    {
        var original = Console.Out;
        var written = new StringWriter();
        // Console.Out is process-wide, so the finally block restores it even if a write throws.
        Console.SetOut(written);
        try
        {
            var output = new JsonSerializedConsoleWriterOutput();
            output.Write(ConsoleWriterEntryType.Out, "first ", ConsoleLineEnding.Continue);
            output.Write(ConsoleWriterEntryType.Out, "line", ConsoleLineEnding.Terminated);
            output.Write(ConsoleWriterEntryType.Debug, "dropped", ConsoleLineEnding.Terminated);
            output.Write(ConsoleWriterEntryType.Error, "failed", ConsoleLineEnding.Terminated);
        }
        finally
        {
            Console.SetOut(original);
        }

        // The Continue write is held and joined with the next Terminated write, giving "first
        // line". The Debug entry produces no output.
        Assert.Equal(
            ["{\"entryType\":\"Out\",\"entry\":\"first line\"}", "{\"entryType\":\"Error\",\"entry\":\"failed\"}"],
            written.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }
}
