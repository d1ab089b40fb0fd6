/*
 * Times named tasks with a disposable around each run and adds each run into shared totals.
 * ProfilerController.Stop logs those totals from the largest down and then clears them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Adds up how often and how long each named task ran; the totals are logged when the profiler
/// stops.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable NewTask(string name) => Task(name);

    /// <summary>
    /// Without a name, the calling member's name is used; NewTask passes one explicitly.
    /// </summary>
    public static IDisposable Task([CallerMemberName] string name = "")
    {
        var started = Stopwatch.GetTimestamp();
        return Disposable.Create(() =>
        {
            var elapsed = Stopwatch.GetElapsedTime(started);
            // The first run stores (1, elapsed) and later runs add to both, so runs of 10 ms and
            // 30 ms give (2, 40 ms).
            Totals.AddOrUpdate(name, (1, elapsed), (_, total) => (total.Count + 1, total.Total + elapsed));
        });
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Application time: " + getAppTime());
        foreach (var (name, (count, total)) in Profiler.Totals.OrderByDescending(a => a.Value.Total))
        {
            ApplicationLog.WriteInfo($"Profiler: {name} ran {count} times, {total.TotalMilliseconds:0} ms");
        }

        // Clearing lets a later run count from zero.
        Profiler.Totals.Clear();
    }
}
