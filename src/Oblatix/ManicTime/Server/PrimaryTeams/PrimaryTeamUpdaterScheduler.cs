using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the primary team update once after a delay; scheduling again before it runs pushes it
/// back. Runs never overlap.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater)
{
    private readonly object _syncRoot = new();
    private readonly SemaphoreSlim _runLock = new(1, 1);
    private CancellationTokenSource _pending = new();

    public void Schedule(TimeSpan delay)
    {
        CancellationToken cancellationToken;
        lock (_syncRoot)
        {
            _pending.Cancel();
            _pending = new CancellationTokenSource();
            cancellationToken = _pending.Token;
        }

        _ = RunAsync(delay, cancellationToken);
    }

    /// <summary>
    /// Cancels the pending run and waits for a run in progress.
    /// </summary>
    public async Task StopAsync()
    {
        lock (_syncRoot)
        {
            _pending.Cancel();
        }

        await _runLock.WaitAsync().ConfigureAwait(false);
        _runLock.Release();
    }

    private async Task RunAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            await _runLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            await primaryTeamUpdater.UpdateAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
        finally
        {
            _runLock.Release();
        }
    }
}
