/*
 * Builds the server's Autofac root container. It holds the ASP.NET logging and HttpContext
 * accessor services, the settings, startup arguments and runtime context given at creation, the
 * document, user and role stores, the startup services and the web host. Most services are single
 * instances shared by every request, and a few checkers are made anew on each resolve. Startup
 * services are all registered as IStartupService, so they can be resolved together as one set. The
 * web host later builds its request scope as a child of this container.
 */
using System.Reactive.Subjects;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Web;
using IWebHost = Oblatix.ManicTime.Server.Web.IWebHost;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    /// <summary>
    /// Returns a new configurator each call. Nothing is built until Configure runs.
    /// </summary>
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
        // SignedInUserAccessor depends on this to reach the current request.
        services.AddHttpContextAccessor();
        services.AddLogging(logging =>
        {
            // When the application log writer doesn't exist yet, no provider is added here.
            if (ApplicationLog.Writer != null)
            {
                logging.AddProvider(ApplicationLog.Writer);
            }
        });
        // Populate copies the ServiceCollection registrations into Autofac, so anything added to
        // the collection after this line is not registered.
        builder.Populate(services);

        builder.RegisterInstance(appSettings);
        builder.RegisterInstance(startupArguments);
        builder.RegisterInstance(runtimeContext);
        builder.RegisterInstance(TimeProvider.System);
        // Not single-instance, so each resolve takes a fresh snapshot of the settings as they are
        // at that moment.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();

        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<DefaultWebCatApiKeyStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<DocumentVersionProvider>().SingleInstance();
        // The WebCat API key provider depends on the host: the cloud uses
        // CloudWebCatApiKeyProvider, and every other host uses HashedWebCatApiKeyProvider.
        if (HostEnvironment.Type == HostEnvironmentType.Cloud)
        {
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        }
        else
        {
            builder.RegisterType<HashedWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        }

        builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();

        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        // One Subject serves as both observable and observer. Whatever is pushed into
        // IObserver<TeamSaved> therefore reaches every subscriber of IObservable<TeamSaved>.
        builder.RegisterInstance(new Subject<TeamSaved>()).As<IObservable<TeamSaved>>().As<IObserver<TeamSaved>>();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        // These two checkers have no lifetime set, so each resolve creates a new instance.
        builder.RegisterType<VisibleUsersChecker>();
        builder.RegisterType<TeamMembersChecker>();
        // Each of these types is registered as itself and as every interface it implements,
        // sharing one instance across all of those services.
        builder.RegisterTypes(
            typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase), typeof(NotificationService), typeof(TagCombinationListDatabase),
            typeof(ScreenshotsDiagnosticsService), typeof(AssignmentUpdaterFactory), typeof(TokenGenerator), typeof(UserContextScopeFactory))
            .AsSelf().AsImplementedInterfaces().SingleInstance();

        // Picks up every Autofac Module in this assembly, such as ManicTimeAuthenticationModule,
        // so their registrations need no explicit call here.
        builder.RegisterAssemblyModules(typeof(AutofacConfigurator).Assembly);
        builder.RegisterActiveDirectory();
        builder.RegisterPrimaryTeams();

        // Build fixes the registrations. Later changes need a child scope, as the web host uses.
        return new AutofacServiceProvider(builder.Build());
    }
}
