using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;
using System.Reactive.Linq;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Performs primary teams update on team save.
/// </summary>
public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private IDisposable? _subscription;

    public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        // Calling Start twice keeps the first subscription, so no save is handled twice.
        if (_subscription != null)
        {
            return;
        }

        // ObserveOn moves the scheduling call off the publisher's thread so saving a team is not
        // held up by it.
        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(a =>
            {
                //We want to act on all team changes, not only ours.
                _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
            });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
