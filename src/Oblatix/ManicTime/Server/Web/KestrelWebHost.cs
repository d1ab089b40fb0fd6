/*
 * Hosts the ASP.NET Core app on Kestrel. Initialize must run before Start. It builds the host,
 * which resolves request services from a child scope of the root container, reads configuration
 * from the global settings file, and adds controllers from extra assemblies. Start runs the host
 * and records the first bound address in Url. Stop and Dispose end it.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost
{
    /// <summary>
    /// The first address the server listens on, once started.
    /// </summary>
    string? Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter)
        where TStartup : class;

    bool Start();

    void Stop(string reason);
}

/// <summary>
/// ASP.NET Core on Kestrel, on the start's URLs, resolving from a child scope of the root
/// container.
/// </summary>
public sealed class KestrelWebHost(ILifetimeScope rootLifetimeScope, ServerStartupArguments startupArguments) : IWebHost, IDisposable
{
    private IHost? _host;

    public string? Url { get; private set; }

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter)
        where TStartup : class
    {
        // Services the app registers go into a child scope of rootLifetimeScope, so controllers
        // can also take the root's single instances. The settings file is optional, so a missing
        // file doesn't stop the build.
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(rootLifetimeScope))
            .ConfigureAppConfiguration(configuration => configuration.AddJsonFile(rootLifetimeScope.Resolve<GlobalAppSettings>().FileName, optional: true))
            .ConfigureLogging(logging =>
            {
                // The root container already logs to the application log's writer.
                if (fileLoggerWriter != ApplicationLog.Writer)
                {
                    logging.AddProvider(fileLoggerWriter);
                }
            })
            .ConfigureWebHost(webHost => webHost
                .UseKestrel()
                .UseUrls(startupArguments.Urls)
                .UseStartup<TStartup>()
                .ConfigureServices(services =>
                {
                    // Each assembly becomes an MVC application part, so the controllers in it are
                    // discovered.
                    foreach (var assembly in additionalControllerAssemblies)
                    {
                        services.AddMvcCore().AddApplicationPart(assembly);
                    }
                }))
            .Build();
    }

    public bool Start()
    {
        // Initialize must have run, or _host is null here.
        _host!.Start();
        // Reads the addresses actually bound after start, so a URL with port 0 shows the port
        // Kestrel chose. With no address, First throws.
        Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        // Blocks until the host has stopped, and does nothing if Initialize never ran.
        _host?.StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Safe to call when Initialize never ran, because _host is then null.
        _host?.Dispose();
    }
}
