/*
 * Owns the server's lifetime. Initialize prepares folders, builds the service provider, starts the
 * startup services, then sets up the web host and optionally starts it; Stop undoes this. The
 * service provider, web host and startup service controller are fields set by Initialize and read
 * by Stop, so a Stop that runs first only logs and stops profiling. Initialize may run once per
 * instance. Each stop step is wrapped so that a failure is logged and the later steps still run.
 */
#pragma warning disable CS0162
#pragma warning disable CS1591
#pragma warning disable CS8073
#pragma warning disable SA1137
namespace Server.Shell
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.ServiceProcess;
    using System.Threading;
    using Oblatix.ManicTime.Server;
    using Oblatix.ManicTime.Server.Host.WindowsService;
    using Oblatix.ManicTime.Server.Web;
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.AppSettings;
    using Oblatix.ManicTime.Shared.ConsoleWriting;
    using Oblatix.ManicTime.Shared.Logging;
    using Oblatix.ManicTime.Shared.Logging.LogEntries;
    using Oblatix.ManicTime.Shared.Profiling;
    using Oblatix.ManicTime.Shared.Runtime;
    using Oblatix.ManicTime.Shared.Screenshots;
    using Oblatix.ManicTime.Shared.StartupServices;
    using Oblatix.ManicTime.Shared.SystemInformation;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.DependencyInjection.Extensions;

    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;

        private readonly FileLoggerWriter _fileLoggerWriter;

        /// <summary>
        /// Passed to the profiler when it is stopped.
        /// </summary>
        private readonly Func<TimeSpan> _getAppTime;

        private readonly ServerRuntimeContext _runtimeContext;

        /// <summary>
        /// Set once the container is built; a non-null value marks the instance as initialized.
        /// </summary>
        private IServiceProvider _serviceProvider;

        private IWebHost _webHost;

        private StartupServiceController _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime, ServerRuntimeContext runtimeContext)
        {
            this._appSettings = appSettings;
            this._fileLoggerWriter = fileLoggerWriter;
            this._getAppTime = getAppTime;
            this._runtimeContext = runtimeContext;
        }

        public void Stop(string reason)
        {
            try
            {
                // The profiler task covers the host and service shutdown, and it closes before the
                // profiler itself is stopped below.
                using (Profiler.NewTask("WebHostController.Stop"))
                {
                    this.ExecuteAndLogError(delegate
                    {
                        // Without a web host there is nothing to stop, so only the reason is
                        // logged.
                        if (this._webHost == null)
                        {
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        }
                        else
                        {
                            this._webHost.Stop(reason);
                        }
                    });
                    this.ExecuteAndLogError(delegate
                    {
                        // Disposal happens only if the host type implements IDisposable, and only
                        // then is the field cleared.
                        if (this._webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            this._webHost = null;
                        }
                    });
                    this.ExecuteAndLogError(delegate
                    {
                        // The services get a one-minute stop timeout, and the wait is abandoned
                        // after three minutes; a cancelled wait throws, and that is logged like
                        // any other failure. If no controller was created, the whole call chain is
                        // skipped.
                        var cancellationTokenSource = new CancellationTokenSource();
                        cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
                        this._startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                    });
                }

                this.ExecuteAndLogError(delegate
                {
                    ProfilerController.Stop(this._getAppTime);
                });
            }
            finally
            {
                // Runs even if something escapes the logging wrappers, so the stopped message is
                // still written.
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        /// <summary>
        /// Runs the action and logs any exception instead of rethrowing it, so Stop carries on with
        /// its next step.
        /// </summary>
        private void ExecuteAndLogError(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start)
            where TStartup : class
        {
            // Guards against a second call. It relies on the provider field, which is set only
            // after the container has been built.
            if (this._serviceProvider != null)
            {
                throw new InvalidOperationException("Already initialized.");
            }

            // Windows-specific service setup runs only on Windows.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(this._appSettings);
            }

            FileServer.Initialize(this._appSettings);
            CipherBootstrap.LoadKey();
            CipherBootstrap.LoadIv();
            var settingsSnapshot = this._appSettings.GetSnapshot();
            // The data and log folders are created before the container and its services are
            // created.
            EnsureDirectoryExists(settingsSnapshot.DataDir());
            EnsureDirectoryExists(settingsSnapshot.LogsDir());
            try
            {
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");
                // The default provider names are set before the container is configured below.
                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
                this._serviceProvider = AutofacConfiguratorFactory.Create(this._appSettings, startupArguments, this._runtimeContext).Configure();
                this._startupServiceController = this._serviceProvider.GetRequiredService<StartupServiceController>();
                // The startup services are started and waited on synchronously before the web host
                // is resolved and initialized.
                this._startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
                this._webHost = this._serviceProvider.GetRequiredService<IWebHost>();
                this._webHost.Initialize<TStartup>(additionalControllerAssemblies, this._fileLoggerWriter);

                // Returns the URL only when start is true and the host reports a successful start.
                // With start false, Start is never called and null is returned.
                return start && this._webHost.Start() ? this._webHost.Url : null;
            }
            finally
            {
                // These diagnostics are logged whether initialization succeeds or throws.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
                // The pattern matches only when a minimum activity date is set. The date is
                // written as yyyy-MM-dd whatever the current culture.
                if (settingsSnapshot.MinActivityDate() is { } minActivityDateLocal)
                {
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDateLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// The start of the Windows service: the same as the command line's, with its arguments.
        /// </summary>
        public void Start(CancellationToken cancellationToken)
        {
            // Aborts if the service was stopped before this background start began.
            cancellationToken.ThrowIfCancellationRequested();
            // Uses the runtime context's startup arguments and no extra controller assemblies, and
            // starts the host; the returned URL is ignored.
            this.Initialize<Startup>(this._runtimeContext.StartupArguments, [], start: true);
        }

        public void Shutdown()
        {
            // Only records a stop log entry. It does not stop the host; Stop does that.
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        private static void EnsureDirectoryExists(string dir)
        {
            // Creates a missing directory, including any missing parent directories, and announces
            // it on the console.
            if (!Directory.Exists(dir))
            {
                ConsoleWriter.Info("Creating directory: " + dir);
                Directory.CreateDirectory(dir);
            }
        }
    }
}
