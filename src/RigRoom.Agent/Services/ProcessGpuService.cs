/*
 * Reports per-process GPU utilization on Windows by summing every "GPU Engine" counter instance
 * whose name carries a process ID. Counters are cached per ID and rebuilt at most every 10
 * seconds, and only for the IDs in the call that triggers the rebuild. All access runs under one
 * lock, and Dispose releases the counters. On other platforms Read returns an empty map.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace RigRoom.Agent.Services;

public sealed partial class ProcessGpuService : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Maps each process ID to one counter per matching engine instance.
    /// </summary>
    private readonly Dictionary<int, List<PerformanceCounter>> _counters = [];
    private DateTimeOffset _refreshedAt = DateTimeOffset.MinValue;

    public IReadOnlyDictionary<int, double> Read(IReadOnlyCollection<int> processIds)
    {
        if (!OperatingSystem.IsWindows()) return new Dictionary<int, double>();
        lock (_gate)
        {
            // An ID that was not in the triggering call gets no counters, and so no entry, until
            // the next rebuild at least 10 seconds later.
            if (DateTimeOffset.UtcNow - _refreshedAt > TimeSpan.FromSeconds(10)) Refresh(processIds);
            var result = new Dictionary<int, double>();
            foreach (var (id, counters) in _counters)
            {
                // Cached IDs that this call did not ask for are left out of the result.
                if (!processIds.Contains(id)) continue;
                double total = 0;
                foreach (var counter in counters)
                {
                    try
                    {
                        // Negative readings count as 0. A counter that throws is skipped, so the
                        // process can still get a partial total.
                        total += Math.Max(0, counter.NextValue());
                    }
                    catch (InvalidOperationException) { }
                }
                // Engines at 60 and 55 sum to 115, which is clamped to 100. A total of 12.345
                // rounds to 12.3.
                result[id] = Math.Round(Math.Clamp(total, 0, 100), 1);
            }
            return result;
        }
    }

    [SupportedOSPlatform("windows")]
    private void Refresh(IReadOnlyCollection<int> processIds)
    {
        // A rebuild disposes all existing counters first, so it replaces the cache rather than
        // merging into it.
        DisposeCounters();
        try
        {
            var category = new PerformanceCounterCategory("GPU Engine");
            foreach (var instance in category.GetInstanceNames())
            {
                // For an instance name such as "pid_1234_eng_0", group 1 yields 1234.
                var match = PidPattern().Match(instance);
                if (!match.Success || !int.TryParse(match.Groups[1].Value, out var id)
                                   || !processIds.Contains(id)) continue;
                var counter =
                    new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, readOnly: true);
                // The first NextValue sets a baseline for later reads. Instances that can't be
                // read are disposed and skipped.
                try { counter.NextValue(); }
                catch (InvalidOperationException)
                {
                    counter.Dispose();
                    continue;
                }
                if (!_counters.TryGetValue(id, out var collection))
                    _counters[id] = collection = [];
                collection.Add(counter);
            }
        }
        catch (InvalidOperationException) { }
        // Set even when the category can't be read, so the next attempt waits another 10 seconds.
        _refreshedAt = DateTimeOffset.UtcNow;
    }

    private void DisposeCounters()
    {
        foreach (var counter in _counters.Values.SelectMany(value => value)) counter.Dispose();
        _counters.Clear();
    }

    public void Dispose()
    {
        lock (_gate) DisposeCounters();
    }

    /// <summary>
    /// Requires "pid_" to sit at the start of the name or after an underscore, with the digits
    /// followed by an underscore or the end. Matching ignores case.
    /// </summary>
    [GeneratedRegex(@"(?:^|_)pid_(\d+)(?:_|$)", RegexOptions.IgnoreCase)]
    private static partial Regex PidPattern();
}
