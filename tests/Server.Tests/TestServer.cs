using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The server as the start runs it, on a free port of 127.0.0.1 and a data folder of its own.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly WebHostController _controller;

    /// <param name="initialize">The start, when not <see cref="Startup"/>'s.</param>
    public TestServer(string? dataDir = null, Func<WebHostController, ServerStartupArguments, string>? initialize = null)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("server-tests").FullName;
        var arguments = new ServerStartupArguments(DataDir, "http://127.0.0.1:0", false, false);
        var appSettings = new GlobalAppSettings(DataDir);
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Writer = fileLoggerWriter;
        _controller = new WebHostController(appSettings, fileLoggerWriter, () => TimeSpan.Zero, new ServerRuntimeContext(arguments));
        Url = initialize != null ? initialize(_controller, arguments) : _controller.Initialize<Startup>(arguments, [], start: true);
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public string DataDir { get; }

    public string Url { get; }

    public HttpClient Client { get; }

    /// <summary>
    /// The password of the first administrator, as the start wrote it to the log.
    /// </summary>
    public string AdminPassword => File.ReadLines(Path.Combine(DataDir, "Logs", "Server.log"))
        .Select(a => System.Text.RegularExpressions.Regex.Match(a, "user name admin, password (\\S+)"))
        .First(a => a.Success).Groups[1].Value;

    /// <summary>
    /// Sends a request signed in as the user (the first administrator when no user is named).
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? user = null, string? password = null, string? json = null)
    {
        var request = new HttpRequestMessage(method, path);
        var credentials = user == null ? "admin:" + AdminPassword : user + ":" + password;
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials)));
        if (json != null)
        {
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        }

        return Client.SendAsync(request);
    }

    public void Dispose()
    {
        Client.Dispose();
        _controller.Stop("test finished");
        _controller.Shutdown();
    }
}

/// <summary>
/// The root container as the start builds it, on a data folder of its own.
/// </summary>
public static class TestContainer
{
    public static Autofac.Extensions.DependencyInjection.AutofacServiceProvider Create(string? dataDir = null)
    {
        dataDir ??= Directory.CreateTempSubdirectory("server-tests").FullName;
        CipherBootstrap.LoadKey();
        CipherBootstrap.LoadIv();
        var arguments = new ServerStartupArguments(dataDir, "http://127.0.0.1:0", false, false);
        return (Autofac.Extensions.DependencyInjection.AutofacServiceProvider)AutofacConfiguratorFactory
            .Create(new GlobalAppSettings(dataDir), arguments, new ServerRuntimeContext(arguments))
            .Configure();
    }
}
