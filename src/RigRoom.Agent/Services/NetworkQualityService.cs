using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RigRoom.Agent.Services;

// Round-trip time to the relay host, measured in the background so telemetry never waits for it.
public sealed class NetworkQualityService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private readonly string? _host;
    private readonly Ping _ping = new();
    private double _latest = -1; // -1: unknown
    private long _lastStartedTicks;
    private int _running;

    public NetworkQualityService(AgentOptions options)
    {
        _host = Uri.TryCreate(options.RelayUrl, UriKind.Absolute, out var relay) ? relay.Host : null;
    }

    public double? ReadPing()
    {
        if (_host is null) return null;
        var now = DateTimeOffset.UtcNow.UtcTicks;
        if (now - Interlocked.Read(ref _lastStartedTicks) >= Interval.Ticks && Interlocked.Exchange(ref _running, 1) == 0)
        {
            Interlocked.Exchange(ref _lastStartedTicks, now);
            _ = Task.Run(MeasureAsync);
        }
        var latest = Volatile.Read(ref _latest);
        return latest < 0 ? null : latest;
    }

    private async Task MeasureAsync()
    {
        try
        {
            var reply = await _ping.SendPingAsync(_host!, 2000);
            Volatile.Write(ref _latest, reply.Status == IPStatus.Success ? reply.RoundtripTime : -1);
        }
        catch (Exception exception) when (exception is PingException or SocketException or InvalidOperationException)
        {
            Volatile.Write(ref _latest, -1);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    public void Dispose() => _ping.Dispose();
}
