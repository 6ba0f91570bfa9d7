// Stand-in for the RigRoom relay server (https://rigroom-relay.example, https://relay.example).
// It only passes frames along; it never sees a key (the frames are PayloadCrypto envelopes end to end).
//
// Sessions (RemoteRelayWorker, StarterAgent with channel=starter, and the phone):
//   device: WebSocket /ws/device?deviceId=ID&proof=P[&channel=C]   (P = PayloadCrypto.Sha256Base64(access token))
//   phone:  WebSocket /ws/phone?deviceId=ID&proof=P[&channel=C]
//   Sockets with the same deviceId, proof and channel (none = "") form one group. A text frame from a phone goes to the
//   group's device socket; a frame from the device goes to every phone of the group. A newer device socket replaces
//   (aborts) an older one. The device socket gets {"relayControl":"subscribers","count":N} whenever the group's phone
//   count changes, and on connecting when N > 0. Frames of up to 4 MB; frames with nobody to receive them are dropped.
//
// Pairing through the relay (CloudPairingWorker, and the phone):
//   device: WebSocket /ws/pairing?deviceId=ID&code=CP   (CP = PayloadCrypto.Sha256Base64(current pairing code));
//           a newer socket with the same CP replaces the older one.
//   phone:  POST /api/pair  {"code": "CP", "request": <RemoteEnvelope object>}
//   The relay sends the request envelope object itself (its JSON text) as one text frame to the pairing socket
//   registered under CP and answers the POST with the next text frame that socket sends (the device's reply, a
//   RemoteEnvelope object), 200 application/json, the frame's text unchanged. Requests to one socket take turns.
//   400 {"error":"invalid_request"} when code or request is missing; 404 {"error":"not_found"} when no pairing socket
//   is registered under CP; 504 {"error":"timeout"} when the device does not answer within 30 s;
//   502 {"error":"device_disconnected"} when the pairing socket closes before answering.
//   So the device must answer every request frame with exactly one frame (also when it refuses one).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace RigRoom.Servers;

public sealed class Relay
{
    private const int MaxFrameBytes = 4 * 1024 * 1024;
    private static readonly TimeSpan PairingTimeout = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly Dictionary<string, Group> _groups = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PairingPeer> _pairing = new(StringComparer.Ordinal);
    private CancellationToken _stopping;

    public void Map(WebApplication app)
    {
        _stopping = app.Lifetime.ApplicationStopping;
        app.Map("/ws/device", RunDeviceAsync);
        app.Map("/ws/phone", RunPhoneAsync);
        app.Map("/ws/pairing", RunPairingAsync);
        app.MapPost("/api/pair", PairAsync);
    }

    private async Task RunDeviceAsync(HttpContext context)
    {
        if (await AcceptAsync(context, "proof") is not { } accepted) return;
        var (key, peer) = accepted;
        Group group;
        Peer? replaced;
        lock (_gate)
        {
            group = GetGroup(key);
            replaced = group.Device;
            group.Device = peer;
        }
        replaced?.Socket.Abort();
        await NotifySubscribersAsync(group, onConnect: true);
        try
        {
            await ReceiveFramesAsync(peer, async (frame, type) =>
            {
                Peer[] phones;
                lock (_gate) phones = group.Phones.ToArray();
                foreach (var phone in phones) await phone.SendAsync(frame, type);
            });
        }
        finally
        {
            lock (_gate)
            {
                if (group.Device == peer) group.Device = null;
                ForgetIfEmpty(key, group);
            }
        }
    }

    private async Task RunPhoneAsync(HttpContext context)
    {
        if (await AcceptAsync(context, "proof") is not { } accepted) return;
        var (key, peer) = accepted;
        Group group;
        lock (_gate)
        {
            group = GetGroup(key);
            group.Phones.Add(peer);
        }
        try
        {
            await NotifySubscribersAsync(group, onConnect: false);
            await ReceiveFramesAsync(peer, async (frame, type) =>
            {
                Peer? device;
                lock (_gate) device = group.Device;
                if (device is not null) await device.SendAsync(frame, type);
            });
        }
        finally
        {
            lock (_gate)
            {
                group.Phones.Remove(peer);
                ForgetIfEmpty(key, group);
            }
            await NotifySubscribersAsync(group, onConnect: false);
        }
    }

    private async Task RunPairingAsync(HttpContext context)
    {
        if (await AcceptAsync(context, "code") is not { } accepted) return;
        var code = context.Request.Query["code"].ToString();
        var peer = new PairingPeer(accepted.Peer.Socket);
        PairingPeer? replaced;
        lock (_gate)
        {
            _pairing.TryGetValue(code, out replaced);
            _pairing[code] = peer;
        }
        replaced?.Socket.Abort();
        try
        {
            await ReceiveFramesAsync(peer, (frame, _) =>
            {
                peer.Pending?.TrySetResult(Encoding.UTF8.GetString(frame.Span));
                return Task.CompletedTask;
            });
        }
        finally
        {
            lock (_gate)
            {
                if (_pairing.TryGetValue(code, out var current) && current == peer) _pairing.Remove(code);
            }
            peer.Closed.TrySetResult(null);
        }
    }

    private async Task<IResult> PairAsync(HttpRequest httpRequest)
    {
        var context = httpRequest.HttpContext;
        string? code;
        string? request;
        try
        {
            using var body = await JsonDocument.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted);
            code = body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String
                ? codeValue.GetString()
                : null;
            request = body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("request", out var requestValue) && requestValue.ValueKind == JsonValueKind.Object
                ? requestValue.GetRawText()
                : null;
        }
        catch (JsonException)
        {
            code = request = null;
        }
        if (string.IsNullOrEmpty(code) || request is null) return Results.Json(new { error = "invalid_request" }, statusCode: 400);

        PairingPeer? device;
        lock (_gate) _pairing.TryGetValue(code, out device);
        if (device is null) return Results.Json(new { error = "not_found" }, statusCode: 404);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _stopping);
        timeout.CancelAfter(PairingTimeout);
        try
        {
            await device.Turn.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            return Results.Json(new { error = "timeout" }, statusCode: 504);
        }
        try
        {
            var reply = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            device.Pending = reply;
            await device.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text);
            var answered = await Task.WhenAny(reply.Task, device.Closed.Task, Task.Delay(Timeout.Infinite, timeout.Token));
            if (reply.Task.IsCompleted) return Results.Content(reply.Task.Result!, "application/json", Encoding.UTF8);
            return answered == device.Closed.Task
                ? Results.Json(new { error = "device_disconnected" }, statusCode: 502)
                : Results.Json(new { error = "timeout" }, statusCode: 504);
        }
        finally
        {
            device.Pending = null;
            device.Turn.Release();
        }
    }

    private static async Task<(string Key, Peer Peer)?> AcceptAsync(HttpContext context, string secretName)
    {
        var deviceId = context.Request.Query["deviceId"].ToString();
        var secret = context.Request.Query[secretName].ToString();
        if (!context.WebSockets.IsWebSocketRequest || deviceId.Length == 0 || secret.Length == 0)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return null;
        }
        var channel = context.Request.Query["channel"].ToString();
        var socket = await context.WebSockets.AcceptWebSocketAsync();
        return ($"{deviceId}\n{secret}\n{channel}", new Peer(socket));
    }

    private Group GetGroup(string key)
    {
        if (!_groups.TryGetValue(key, out var group)) _groups[key] = group = new Group();
        return group;
    }

    private void ForgetIfEmpty(string key, Group group)
    {
        if (group.Device is null && group.Phones.Count == 0 && _groups.TryGetValue(key, out var current) && current == group)
            _groups.Remove(key);
    }

    private async Task NotifySubscribersAsync(Group group, bool onConnect)
    {
        // One notice at a time per group, each reading the count when it is sent, so the last one is always current.
        await group.Notices.WaitAsync();
        try
        {
            Peer? device;
            int count;
            lock (_gate)
            {
                device = group.Device;
                count = group.Phones.Count;
            }
            if (device is null || (onConnect && count == 0)) return;
            var frame = JsonSerializer.SerializeToUtf8Bytes(new { relayControl = "subscribers", count });
            await device.SendAsync(frame, WebSocketMessageType.Text);
        }
        finally
        {
            group.Notices.Release();
        }
    }

    private async Task ReceiveFramesAsync(Peer peer, Func<ReadOnlyMemory<byte>, WebSocketMessageType, Task> deliver)
    {
        var buffer = new byte[65_536];
        using var frame = new MemoryStream();
        try
        {
            while (peer.Socket.State == WebSocketState.Open)
            {
                var result = await peer.Socket.ReceiveAsync(buffer, _stopping);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await peer.CloseAsync(WebSocketCloseStatus.NormalClosure, null);
                    return;
                }
                frame.Write(buffer, 0, result.Count);
                if (frame.Length > MaxFrameBytes)
                {
                    await peer.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Relay frames are limited to 4 MB.");
                    return;
                }
                if (!result.EndOfMessage) continue;
                await deliver(frame.ToArray(), result.MessageType);
                frame.SetLength(0);
            }
        }
        catch (Exception error) when (error is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private sealed class Group
    {
        public Peer? Device;
        public readonly List<Peer> Phones = new();
        public readonly SemaphoreSlim Notices = new(1, 1);
    }

    private class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);

        public WebSocket Socket => socket;

        public async Task SendAsync(ReadOnlyMemory<byte> frame, WebSocketMessageType type)
        {
            // A peer that does not take a frame within 10 s is aborted; its own receive loop then ends it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                await _sending.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                Abort();
                return;
            }
            try
            {
                if (socket.State == WebSocketState.Open) await socket.SendAsync(frame, type, true, timeout.Token);
            }
            catch (Exception error) when (error is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException)
            {
                Abort();
            }
            finally
            {
                _sending.Release();
            }
        }

        // Abort throws ObjectDisposedException when the socket's request has already ended (it is closed then): that
        // must not end the session of the sender, a phone sending to a device that just went away.
        private void Abort()
        {
            try
            {
                socket.Abort();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public async Task CloseAsync(WebSocketCloseStatus status, string? description)
        {
            await _sending.WaitAsync();
            try
            {
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(status, description, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _sending.Release();
            }
        }
    }

    private sealed class PairingPeer(WebSocket socket) : Peer(socket)
    {
        public readonly SemaphoreSlim Turn = new(1, 1);
        public readonly TaskCompletionSource<string?> Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile TaskCompletionSource<string?>? Pending;
    }
}
