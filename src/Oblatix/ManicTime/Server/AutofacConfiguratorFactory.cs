using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Web;
using IWebHost = Oblatix.ManicTime.Server.Web.IWebHost;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, ServerRuntimeContext runtimeContext)
    {
        return new AutofacConfigurator(appSettings, startupArguments, runtimeContext);
    }
}

/// <summary>
/// Builds the server's root container; the web host serves requests from a child scope of it.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, ServerRuntimeContext runtimeContext)
{
    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();
        var services = new ServiceCollection();
        services.AddLogging(logging =>
        {
            if (ApplicationLog.Writer != null)
            {
                logging.AddProvider(ApplicationLog.Writer);
            }
        });
        builder.Populate(services);

        builder.RegisterInstance(appSettings);
        builder.RegisterInstance(startupArguments);
        builder.RegisterInstance(runtimeContext);
        builder.RegisterInstance(TimeProvider.System);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterAssemblyModules(typeof(AutofacConfigurator).Assembly);

        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();

        return new AutofacServiceProvider(builder.Build());
    }
}
