/*
 * Runs the web host controller as a Windows service. OnStart launches the controller's start on a
 * thread-pool task so the start callback returns at once. OnStop cancels that start's token before
 * stopping the controller. Errors from either path are logged rather than rethrown.
 */
namespace Server.Shell;

using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.Logging;

[SupportedOSPlatform("windows")]
public class WebHostService : ServiceBase
{
    private readonly WebHostController _webHostController;

    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    public WebHostService(WebHostController webHostController)
    {
        this._webHostController = webHostController;
        this.ServiceName = WindowsServiceHelper.ServiceName;
    }

    protected override void OnStart(string[] args)
    {
        Task.Run(() =>
        {
            try
            {
                this._webHostController.Start(this._cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                this.LogError(e);
            }
        });
    }

    protected override void OnStop()
    {
        try
        {
            // Cancelling first makes a start that has not begun yet abort instead of starting
            // after the stop.
            this._cancellationTokenSource.Cancel();
            this._webHostController.Stop("Windows service stop command received");
        }
        catch (Exception e)
        {
            this.LogError(e);
        }
    }

    private void LogError(Exception e)
    {
        try
        {
            // A failure while logging is swallowed so that nothing escapes the service callback.
            ApplicationLog.WriteError(e);
        }
        catch (Exception)
        {
            // ignore
        }
    }
}
