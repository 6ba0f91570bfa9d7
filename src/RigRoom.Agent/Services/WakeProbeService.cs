/*
 * Checks whether this PC can receive Wake-on-LAN magic packets. StartAsync binds UDP ports 9 and 7
 * and starts one receive loop per bound port. Begin opens a probe under an id. Each received
 * packet goes through ObservePacket, which parses the MAC and counts the packet only while that
 * probe is less than 30 seconds old. Status reports the count and the distinct MACs for the
 * matching id. Begin, Status and ObservePacket share _probeId, _probeStartedAt, _receivedPackets
 * and _receivedMacs, all guarded by _gate. Begin only succeeds after StartAsync has bound at least
 * one port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class WakeProbeService : IHostedService, IDisposable
{
    private readonly AgentOptions _options;
    private readonly ILogger<WakeProbeService> _logger;
    private readonly object _gate = new();
    private readonly List<UdpClient> _listeners = [];
    private readonly List<Task> _receiveLoops = [];
    /// <summary>
    /// The set stores each MAC once, however many packets carry it. Because the MAC text is built
    /// as uppercase hex, the case-insensitive comparer has no effect on these entries.
    /// </summary>
    private readonly HashSet<string> _receivedMacs = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _stopping;
    private string? _probeId;
    private DateTimeOffset _probeStartedAt;
    private int _receivedPackets;

    public WakeProbeService(AgentOptions options, ILogger<WakeProbeService> logger)
    {
        _options = options;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (_options.BootServiceMode) return Task.CompletedTask;
        // The linked source is cancelled either by the host's token or by StopAsync and Dispose,
        // and it stops every receive loop.
        _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        foreach (var port in new[] { 9, 7 })
        {
            UdpClient? listener = null;
            try
            {
                listener = new UdpClient(AddressFamily.InterNetwork);
                listener.Client.ExclusiveAddressUse = false;
                // Both options are set before Bind so that this socket can share the port with
                // other sockets that also allow reuse.
                listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                _listeners.Add(listener);
                // The loop task is kept so StopAsync can wait for it to finish.
                _receiveLoops.Add(ReceiveLoopAsync(listener, port, _stopping.Token));
            }
            catch (SocketException exception)
            {
                // A port that fails to bind is skipped. If both ports fail, _listeners stays empty
                // and Begin refuses every probe.
                listener?.Dispose();
                _logger.LogWarning("WOL probe listener could not bind UDP {Port}: {Message}", port, exception.Message);
            }
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping?.Cancel();
        // Disposing the sockets also ends any receive that is still pending.
        foreach (var listener in _listeners) listener.Dispose();
        // WaitAsync limits the wait to the host's stop token. The exceptions ignored here are the
        // ones that cancellation and disposal produce.
        try { await Task.WhenAll(_receiveLoops).WaitAsync(cancellationToken); }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    public CommandResult Begin(string? argument)
    {
        if (_options.BootServiceMode || _listeners.Count == 0)
            return new CommandResult(false, "PC에서 전원 신호 수신 확인기를 시작하지 못했습니다.");
        var id = ReadProbeId(argument);
        if (id is null) return new CommandResult(false, "전원 신호 시험 번호가 올바르지 않습니다.");
        lock (_gate)
        {
            // Starting a new probe replaces the old one, so a later Status call with the old id is
            // rejected.
            _probeId = id;
            _probeStartedAt = DateTimeOffset.UtcNow;
            _receivedPackets = 0;
            _receivedMacs.Clear();
        }
        return new CommandResult(true, "PC 전원 신호 수신 확인을 시작했습니다.");
    }

    public CommandResult Status(string? argument)
    {
        var id = ReadProbeId(argument);
        if (id is null) return new CommandResult(false, "전원 신호 시험 번호가 올바르지 않습니다.");
        lock (_gate)
        {
            if (!string.Equals(id, _probeId, StringComparison.Ordinal))
                return new CommandResult(false, "현재 전원 신호 시험과 일치하지 않습니다.");
            // Example: Begin at 0 s, a packet at 10 s, and Status at 20 s gives packetReceived
            // true and packets 1. Status at 40 s gives packetReceived false, but the JSON still
            // shows packets 1.
            var expired = DateTimeOffset.UtcNow - _probeStartedAt > TimeSpan.FromSeconds(30);
            var packetReceived = !expired && _receivedPackets > 0;
            var body = JsonSerializer.Serialize(new { packetReceived, packets = _receivedPackets, macs = _receivedMacs.OrderBy(static value => value).ToArray() });
            return new CommandResult(true, packetReceived ? $"PC 수신 확인 · 전원 신호 {_receivedPackets}개" : "PC 수신 실패 · 전원 신호 0개", body, "application/json");
        }
    }

    private async Task ReceiveLoopAsync(UdpClient listener, int port, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await listener.ReceiveAsync(cancellationToken);
                ObservePacket(result.Buffer);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (SocketException exception) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("WOL probe UDP {Port} receive failed: {Message}", port, exception.Message);
                // The pause after a socket error keeps a socket that keeps failing from spinning
                // the loop.
                await Task.Delay(200, cancellationToken);
            }
        }
    }

    public static bool TryReadMagicMac(ReadOnlySpan<byte> packet, out string mac)
    {
        mac = string.Empty;
        // A valid packet has at least 102 bytes, six 0xFF bytes followed by 16 copies of a 6-byte
        // MAC. Any bytes after the first 102 are ignored.
        if (packet.Length < 102 || !packet[..6].ToArray().All(static value => value == 0xff)) return false;
        var expected = packet.Slice(6, 6);
        // Copies 1 to 15 are each compared with copy 0, so all 16 copies must be identical.
        for (var repeat = 1; repeat < 16; repeat++)
            if (!packet.Slice(6 + repeat * 6, 6).SequenceEqual(expected)) return false;
        // Example: the bytes 00 11 22 AA BB CC become "00:11:22:AA:BB:CC".
        mac = string.Join(":", expected.ToArray().Select(static value => value.ToString("X2")));
        return true;
    }

    internal bool ObservePacket(ReadOnlySpan<byte> packet)
    {
        if (!TryReadMagicMac(packet, out var mac)) return false;
        lock (_gate)
        {
            // A packet that arrives outside an open probe, or after its 30 seconds, is parsed but
            // not counted.
            if (_probeId is null || DateTimeOffset.UtcNow - _probeStartedAt > TimeSpan.FromSeconds(30)) return false;
            _receivedPackets++;
            _receivedMacs.Add(mac);
            return true;
        }
    }

    /// <summary>
    /// The argument must be a JSON object with a non-blank "id" string. The raw text is capped at
    /// 256 characters and the id at 80.
    /// </summary>
    private static string? ReadProbeId(string? argument)
    {
        if (string.IsNullOrWhiteSpace(argument) || argument.Length > 256) return null;
        try
        {
            using var document = JsonDocument.Parse(argument);
            var id = document.RootElement.TryGetProperty("id", out var property) ? property.GetString() : null;
            return string.IsNullOrWhiteSpace(id) || id.Length > 80 ? null : id;
        }
        catch (JsonException) { return null; }
    }

    public void Dispose()
    {
        // Dispose repeats the cancel and socket cleanup of StopAsync without waiting for the
        // loops, then releases the token source.
        _stopping?.Cancel();
        foreach (var listener in _listeners) listener.Dispose();
        _stopping?.Dispose();
        _stopping = null;
    }
}
