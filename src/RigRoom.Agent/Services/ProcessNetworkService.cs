/*
 * Measures per-process network throughput on Windows with a kernel ETW session run on a background
 * task. Its event handlers add TCP and UDP send and receive sizes to a per-process byte total.
 * Read drains those totals and divides by the seconds since the previous drain, giving bytes per
 * second. Without Windows or elevation no session starts and Read returns empty rates. Dispose
 * stops the session and waits briefly for the task.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace RigRoom.Agent.Services;

public sealed class ProcessNetworkService : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Bytes since the last drain, written by event callbacks on the consumer task and removed by
    /// Read.
    /// </summary>
    private readonly ConcurrentDictionary<int, long> _currentBytes = new();
    private readonly Task? _consumer;
    private TraceEventSession? _session;
    private bool _disposed;
    private Dictionary<int, double> _lastRates = [];
    private DateTimeOffset _lastRead = DateTimeOffset.UtcNow;

    public ProcessNetworkService()
    {
        // IsElevated returns a nullable bool, so both false and null skip the session.
        if (!OperatingSystem.IsWindows() || TraceEventSession.IsElevated() != true) return;
        _consumer = Task.Run(Run);
    }

    public IReadOnlyDictionary<int, double> Read()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var elapsed = (now - _lastRead).TotalSeconds;
            // Calls less than 0.7 seconds apart return the previous rates. A call 2 seconds after
            // the last drain turns 5000 bytes into 2500.
            if (elapsed < 0.7) return _lastRates;
            var result = new Dictionary<int, double>();
            // Takes a snapshot, then removes each entry. Bytes added after an entry's removal
            // start a new entry and count toward the next interval.
            foreach (var pair in _currentBytes.ToArray())
                if (_currentBytes.TryRemove(pair.Key, out var bytes))
                    result[pair.Key] = Math.Round(bytes / elapsed);
            _lastRates = result;
            _lastRead = now;
            return _lastRates;
        }
    }

    [SupportedOSPlatform("windows")]
    private void Run()
    {
        try
        {
            using var session = new TraceEventSession(
                $"RigRoom-Network-{Environment.ProcessId}",
                TraceEventSessionOptions.Create) { StopOnDispose = true };
            // Checking _disposed under the lock means a Dispose that ran before the session
            // existed makes Run return, and the using block disposes the new session.
            lock (_gate)
            {
                if (_disposed) return;
                _session = session;
            }
            session.Source.Kernel.TcpIpSend += data => Add(data.ProcessID, data.size);
            session.Source.Kernel.TcpIpRecv += data => Add(data.ProcessID, data.size);
            session.Source.Kernel.UdpIpSend += data => Add(data.ProcessID, data.size);
            session.Source.Kernel.UdpIpRecv += data => Add(data.ProcessID, data.size);
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            // Blocks while events are processed and returns once the session is stopped.
            session.Source.Process();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or InvalidOperationException) { }
        finally { _session = null; }
    }

    public void Dispose()
    {
        // Sets the flag first so Run can no longer publish a session after this point.
        lock (_gate) _disposed = true;
        try { _session?.Stop(false); }
        catch (InvalidOperationException) { }
        // Waits at most one second for the consumer task. Task failures surfacing as
        // AggregateException are ignored.
        try { _consumer?.Wait(TimeSpan.FromSeconds(1)); }
        catch (AggregateException) { }
        _session?.Dispose();
    }

    private void Add(int processId, int size)
    {
        // Events with process ID 0 or a non-positive size are ignored.
        if (processId > 0 && size > 0)
            _currentBytes.AddOrUpdate(processId, size, (_, current) => current + size);
    }
}
