using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Completed,
}

/// <summary>
/// A service that runs from the server's start until its stop.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Starts every registered startup service in order and stops the started ones in reverse order.
/// </summary>
public class StartupServiceController(IEnumerable<IStartupService> startupServices)
{
    private readonly List<IStartupService> _startedServices = new();

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var startupService in startupServices)
        {
            await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
            _startedServices.Add(startupService);
        }
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        foreach (var startupService in Enumerable.Reverse(_startedServices))
        {
            try
            {
                await startupService.StopAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        _startedServices.Clear();
    }
}
