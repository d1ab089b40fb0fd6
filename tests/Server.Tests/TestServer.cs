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

    public TestServer(string? dataDir = null)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("server-tests").FullName;
        var arguments = new ServerStartupArguments(DataDir, "http://127.0.0.1:0", false, false);
        var appSettings = new GlobalAppSettings(DataDir);
        _controller = new WebHostController(appSettings, new FileLoggerWriter(appSettings.GetSnapshot().LogsDir()), () => TimeSpan.Zero, new ServerRuntimeContext(arguments));
        Url = _controller.Initialize<Startup>(arguments, [], start: true);
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public string DataDir { get; }

    public string Url { get; }

    public HttpClient Client { get; }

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
        var arguments = new ServerStartupArguments(dataDir, "http://127.0.0.1:0", false, false);
        return (Autofac.Extensions.DependencyInjection.AutofacServiceProvider)AutofacConfiguratorFactory
            .Create(new GlobalAppSettings(dataDir), arguments, new ServerRuntimeContext(arguments))
            .Configure();
    }
}
