/*
 * Starts the server: parses the arguments, picks the console output, points application logging at
 * Server.log and builds the web host controller. As a Windows service it runs until the service
 * stops. Otherwise it starts the host, prints its URL and waits for Ctrl+C or SIGTERM, then stops
 * the host and shuts down.
 */
namespace Server.Shell;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

public static class Program
{
    public static int Main(string[] args)
    {
        var startupArguments = ServerStartupArguments.Parse(args);
        if (startupArguments.JsonConsoleOutput)
        {
            // Switched before anything is written, so every console line uses the same format.
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
        }

        var appSettings = new GlobalAppSettings(startupArguments.DataDir);
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Writer = fileLoggerWriter;
        var appTime = Stopwatch.StartNew();
        var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed, new ServerRuntimeContext(startupArguments));

        // On other systems the service flag has no effect and the console path runs.
        if (startupArguments.RunAsService && OperatingSystem.IsWindows())
        {
            ServiceBase.Run(new WebHostService(webHostController));
            webHostController.Shutdown();
            return 0;
        }

        var url = webHostController.Initialize<Startup>(startupArguments, [], start: true);
        ConsoleWriter.Info("Listening on " + url);

        using var stopRequested = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling keeps the process alive, so the host is stopped in order after Wait
            // returns.
            e.Cancel = true;
            stopRequested.Set();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stopRequested.Set();
        });
        stopRequested.Wait();

        webHostController.Stop("Ctrl+C or SIGTERM received");
        webHostController.Shutdown();
        return 0;
    }
}
