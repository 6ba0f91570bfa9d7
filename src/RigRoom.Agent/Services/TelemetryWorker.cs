/*
 * Keeps the most recent telemetry snapshot so readers never wait on sampling. A background loop
 * collects once a second, and RequestRefresh can trigger an extra collection on a thread-pool
 * task. Every collection publishes its snapshot through the shared _current field with volatile
 * access. If a collection throws, the previous snapshot stays in place.
 */
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class TelemetryWorker : BackgroundService
{
    private readonly SystemTelemetryCollector _collector;
    private readonly ILogger<TelemetryWorker> _logger;
    private TelemetrySnapshot _current;
    private int _refreshQueued;

    public TelemetryWorker(SystemTelemetryCollector collector, ILogger<TelemetryWorker> logger)
    {
        _collector = collector;
        _logger = logger;
    }

    /// <summary>
    /// Returns null until the first collection has finished, because _current starts at its default
    /// value.
    /// </summary>
    public TelemetrySnapshot Current => Volatile.Read(ref _current);

    public TelemetrySnapshot CollectNow()
    {
        var snapshot = _collector.Collect();
        Volatile.Write(ref _current, snapshot);
        return snapshot;
    }

    public void RequestRefresh()
    {
        // The exchange sets the flag and returns its old value. If a refresh is already running,
        // this request is dropped rather than queued. The finally block clears the flag, so the
        // next request after completion starts a new run.
        if (Interlocked.Exchange(ref _refreshQueued, 1) != 0) return;
        _ = Task.Run(() =>
        {
            try { CollectNow(); }
            catch (Exception ex) { _logger.LogDebug(ex, "Immediate telemetry refresh failed."); }
            finally { Volatile.Write(ref _refreshQueued, 0); }
        });
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the loopback HTTP listener accept requests before any potentially
        // slower hardware/process sampling begins.
        await Task.Yield();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // The do-while collects once straight away, then once per tick. Cancelling stoppingToken
        // ends the wait and the loop.
        do
        {
            try { CollectNow(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Telemetry collection failed; the previous snapshot remains available."); }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
