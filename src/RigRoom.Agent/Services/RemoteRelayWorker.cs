/*
 * Keeps one outgoing WebSocket to the relay for each paired client while phone connections are
 * enabled, and answers that client's encrypted messages. ExecuteAsync polls every 500 ms, drops
 * finished session tasks and starts RunClientSessionAsync for each client that has none, keyed by
 * access token. Each session loop reconnects with backoff. RunConnectedSessionAsync connects, then
 * alternates between the pending receive and a 750 ms tick: it dispatches commands, file
 * transfers, keyboard input and icon requests, and pushes telemetry while the relay reports
 * subscribers. All sessions share _connectedSessions through Interlocked, and IsOnline reads it.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class RemoteRelayWorker : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching for envelopes in
    /// both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One received message: ReceiveAsync sets either a relay subscriber count or an envelope from
    /// the phone, never both.
    /// </summary>
    private sealed record RelayIncoming(RemoteEnvelope? Envelope, int? SubscriberCount);

    private readonly AgentOptions _options;
    private readonly AgentIdentityStore _identity;
    private readonly AgentFeatureSettings _settings;
    private readonly TelemetryWorker _telemetry;
    private readonly CommandService _commands;
    private readonly ProgramIconService _programIcons;
    private readonly FileTransferService _fileTransfers;
    private readonly RemoteKeyboardService _keyboard;
    private readonly ILogger<RemoteRelayWorker> _logger;
    /// <summary>
    /// Count of sockets currently connected; it changes only through Interlocked because several
    /// sessions run concurrently.
    /// </summary>
    private int _connectedSessions;

    public RemoteRelayWorker(
        AgentOptions options,
        AgentIdentityStore identity,
        AgentFeatureSettings settings,
        TelemetryWorker telemetry,
        CommandService commands,
        ProgramIconService programIcons,
        FileTransferService fileTransfers,
        RemoteKeyboardService keyboard,
        ILogger<RemoteRelayWorker> logger)
    {
        _options = options;
        _identity = identity;
        _settings = settings;
        _telemetry = telemetry;
        _commands = commands;
        _programIcons = programIcons;
        _fileTransfers = fileTransfers;
        _keyboard = keyboard;
        _logger = logger;
    }

    /// <summary>
    /// True while at least one client session holds a connected socket.
    /// </summary>
    public bool IsOnline => Volatile.Read(ref _connectedSessions) > 0;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no relay URL configured, the worker returns at once and no sessions ever start.
        if (string.IsNullOrWhiteSpace(_options.RelayUrl))
        {
            return;
        }

        // Maps each access token to its running session task; the ordinal comparer matches tokens
        // exactly.
        var sessions = new Dictionary<string, Task>(StringComparer.Ordinal);
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        do
        {
            // Finished sessions are removed so the same client can be started again on a later
            // tick; ToArray copies the keys first because the dictionary can't change while it is
            // being enumerated.
            foreach (var stale in sessions.Where(item => item.Value.IsCompleted).Select(item => item.Key).ToArray())
            {
                sessions.Remove(stale);
            }

            // The settings flag is read on every tick, so turning phone connections back on
            // restarts sessions within about 500 ms, and a client already in the map is never
            // started twice.
            foreach (var client in _identity.Clients
                         .Where(client => _settings.PhoneConnectionsEnabled && !sessions.ContainsKey(client.AccessToken)))
            {
                // The task is stored without awaiting; it runs on its own until it returns or
                // faults, and a faulted task is replaced on a later tick.
                sessions[client.AccessToken] = RunClientSessionAsync(client, stoppingToken);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task RunClientSessionAsync(PairedClient client, CancellationToken cancellationToken)
    {
        // Backoff counter, capped at 4 by every update below.
        var consecutiveFailures = 0;
        while (!cancellationToken.IsCancellationRequested && _settings.PhoneConnectionsEnabled)
        {
            try
            {
                var connectedAt = DateTimeOffset.UtcNow;
                await RunConnectedSessionAsync(client, cancellationToken);
                // A connection that lasted at least 30 seconds resets the counter, while a shorter
                // one still counts as a failure, so a relay that accepts and drops at once keeps
                // backing off; e.g. two prior failures plus a 5-second session give 3.
                consecutiveFailures = DateTimeOffset.UtcNow - connectedAt >= TimeSpan.FromSeconds(30)
                    ? 0
                    : Math.Min(consecutiveFailures + 1, 4);
            }
            catch (Exception exception) when (exception is WebSocketException or HttpRequestException or OperationCanceledException)
            {
                // Cancellation during shutdown leaves the loop instead of counting as a failure.
                if (cancellationToken.IsCancellationRequested) break;
                consecutiveFailures = Math.Min(consecutiveFailures + 1, 4);
                _logger.LogDebug(
                    "Relay session unavailable for {Client}: {Message}",
                    client.Name,
                    exception.Message);
            }

            // With 0 failures the wait is 600 ms; 1 gives 2 s, 2 gives 4 s, and 3 or 4 give 8 s
            // (2^4 = 16 is capped at 8), before jitter is added.
            var delay = consecutiveFailures == 0
                ? TimeSpan.FromMilliseconds(600)
                : TimeSpan.FromSeconds(Math.Min(8, Math.Pow(2, consecutiveFailures)));
            // Adds 0 to 449 ms of random jitter, because the upper bound of Next is exclusive.
            delay += TimeSpan.FromMilliseconds(Random.Shared.Next(0, 450));
            // On shutdown this delay throws OperationCanceledException outside the try, which ends
            // the session task.
            await Task.Delay(delay, cancellationToken);
        }
    }

    private async Task RunConnectedSessionAsync(PairedClient client, CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        await socket.ConnectAsync(BuildDeviceUri(client), cancellationToken);
        // The counter rises only after ConnectAsync succeeds, so a failed connect never affects
        // IsOnline; the finally block lowers it once.
        Interlocked.Increment(ref _connectedSessions);
        try
        {
            // No telemetry is sent until the relay reports at least one subscriber.
            var subscriberCount = 0;
            var nextTelemetryAt = DateTimeOffset.UtcNow;
            // Only one receive is outstanding at a time, and a new one starts only after the
            // previous one completes.
            var receiveTask = ReceiveAsync(socket, cancellationToken);
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested && _settings.PhoneConnectionsEnabled)
            {
                // The tick wakes the loop so periodic telemetry still goes out when nothing
                // arrives.
                var tickTask = Task.Delay(TimeSpan.FromMilliseconds(750), cancellationToken);
                var completed = await Task.WhenAny(receiveTask, tickTask);
                if (completed == receiveTask)
                {
                    var incoming = await receiveTask;
                    // Null means the relay sent a close frame, which ends this session.
                    if (incoming is null) break;
                    if (incoming.SubscriberCount is { } count)
                    {
                        // A negative count clamps to zero; when subscribers are present, a
                        // snapshot goes out at once, using the cached value or else a fresh
                        // collection.
                        subscriberCount = Math.Max(0, count);
                        if (subscriberCount > 0)
                        {
                            var snapshot = _telemetry.Current ?? _telemetry.CollectNow();
                            await SendAsync(socket, PayloadCrypto.Encrypt("telemetry", snapshot, client.EncryptionKey), cancellationToken);
                        }
                    }
                    else if (incoming.Envelope is { } envelope
                             && string.Equals(envelope.Type, "command", StringComparison.OrdinalIgnoreCase))
                    {
                        // Decryption uses this client's own key; an exception of a type the
                        // session loop doesn't catch faults the session task.
                        var request = PayloadCrypto.Decrypt<CommandRequest>(envelope, client.EncryptionKey);
                        var receivedAt = DateTimeOffset.UtcNow;
                        // The id is normalized before the receipt so that the receipt and the
                        // result carry the same id.
                        var commandId = NormalizeCommandId(request.RequestId);
                        // The receipt is sent before execution, so the phone learns of delivery
                        // even when the command takes time.
                        await SendAsync(socket, PayloadCrypto.Encrypt("commandReceipt", new CommandResult(
                            true,
                            "PC가 명령을 수신했습니다.",
                            CommandId: commandId,
                            Status: "received",
                            ReceivedAt: receivedAt)
                        , client.EncryptionKey), cancellationToken);
                        var result = _commands.Execute(new CommandRequest(
                            request.Command,
                            request.Value,
                            request.Argument,
                            commandId,
                            request.ClientSentAt));
                        await SendAsync(
                            socket,
                            PayloadCrypto.Encrypt("commandResult", result, client.EncryptionKey),
                            cancellationToken);
                        if (result.Accepted)
                        {
                            // Accepted commands ask for a telemetry refresh so that later
                            // snapshots reflect the change.
                            _telemetry.RequestRefresh();
                        }
                    }
                    else if (incoming.Envelope is { Type.Length: > 0 } fileEnvelope
                             && fileEnvelope.Type.StartsWith("fileTransfer", StringComparison.OrdinalIgnoreCase))
                    {
                        // The lowercased type selects the operation, and each call passes the
                        // access token as owner so transfers stay scoped to this client; any other
                        // fileTransfer type gets an "unsupported" result instead of an error.
                        var result = fileEnvelope.Type.ToLowerInvariant() switch
                        {
                            "filetransferstart" => _fileTransfers.Begin(
                                client.AccessToken,
                                PayloadCrypto.Decrypt<FileTransferStart>(fileEnvelope, client.EncryptionKey)),
                            "filetransferchunk" => _fileTransfers.Append(
                                client.AccessToken,
                                PayloadCrypto.Decrypt<FileTransferChunk>(fileEnvelope, client.EncryptionKey)),
                            "filetransfercomplete" => _fileTransfers.Complete(
                                client.AccessToken,
                                PayloadCrypto.Decrypt<FileTransferEnd>(fileEnvelope, client.EncryptionKey)),
                            "filetransfercancel" => _fileTransfers.Cancel(
                                client.AccessToken,
                                PayloadCrypto.Decrypt<FileTransferCancel>(fileEnvelope, client.EncryptionKey)),
                            _ => new FileTransferResult(string.Empty, false, "unsupported", 0, "지원하지 않는 파일 전송 요청입니다."),
                        };
                        await SendAsync(
                            socket,
                            PayloadCrypto.Encrypt("fileTransferResult", result, client.EncryptionKey),
                            cancellationToken);
                    }
                    else if (incoming.Envelope is { } keyboardEnvelope
                             && string.Equals(keyboardEnvelope.Type, "keyboardInput", StringComparison.OrdinalIgnoreCase))
                    {
                        var batch = PayloadCrypto.Decrypt<RemoteKeyboardBatch>(keyboardEnvelope, client.EncryptionKey);
                        // The keyboard batch is tagged with the client's access token.
                        var result = _keyboard.Send(client.AccessToken, batch);
                        await SendAsync(
                            socket,
                            PayloadCrypto.Encrypt("keyboardInputResult", result, client.EncryptionKey),
                            cancellationToken);
                    }
                    else if (incoming.Envelope is { } iconEnvelope
                             && string.Equals(iconEnvelope.Type, "programIconRequest", StringComparison.OrdinalIgnoreCase))
                    {
                        var iconRequest = PayloadCrypto.Decrypt<ProgramIconRequest>(iconEnvelope, client.EncryptionKey);
                        // The result is copied with the request's id so the phone can match the
                        // response to its request.
                        var iconResult = _programIcons.Read(iconRequest.IconId) with
                        {
                            CommandId = iconRequest.RequestId,
                        };
                        await SendAsync(
                            socket,
                            PayloadCrypto.Encrypt("programIconResult", iconResult, client.EncryptionKey),
                            cancellationToken);
                    }

                    // Rearms the receive after every message, including envelopes of unknown
                    // types, which are ignored.
                    receiveTask = ReceiveAsync(socket, cancellationToken);
                }

                // nextTelemetryAt starts at connect time, so the first eligible pass sends at
                // once; after that a send happens at most every 750 ms.
                if (subscriberCount > 0 && DateTimeOffset.UtcNow >= nextTelemetryAt)
                {
                    var snapshot = _telemetry.Current ?? _telemetry.CollectNow();
                    await SendAsync(
                        socket,
                        PayloadCrypto.Encrypt("telemetry", snapshot, client.EncryptionKey),
                        cancellationToken);
                    nextTelemetryAt = DateTimeOffset.UtcNow.AddMilliseconds(750);
                }
            }
        }
        finally
        {
            // Any unfinished file transfers owned by this client are cancelled whenever the
            // connection ends, however it ends.
            _fileTransfers.CancelOwner(client.AccessToken);
            Interlocked.Decrement(ref _connectedSessions);
        }
    }

    private Uri BuildDeviceUri(PairedClient client)
    {
        // The relay URL must be absolute.
        var baseUri = new Uri(_options.RelayUrl, UriKind.Absolute);
        var builder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme is "https" or "wss" ? "wss" : "ws",
            Path = "/ws/device",
            Query = $"deviceId={Uri.EscapeDataString(_identity.DeviceId)}&proof={Uri.EscapeDataString(PayloadCrypto.Sha256Base64(client.AccessToken))}",
        };
        return builder.Uri;
    }

    private static async Task SendAsync(ClientWebSocket socket, RemoteEnvelope envelope, CancellationToken cancellationToken)
    {
        // Each envelope goes out as one complete text message.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
    }

    private static string NormalizeCommandId(string? value)
    {
        // Ids that are blank, longer than 80 characters, or contain anything besides letters,
        // digits, '-' and '_' are replaced by a new 32-character hex GUID; for example, "abc 1" is
        // replaced because of its space.
        return string.IsNullOrWhiteSpace(value) || value.Length > 80 || !value.All(character =>
            char.IsLetterOrDigit(character) || character is '-' or '_')
            ? Guid.NewGuid().ToString("N")
            : value;
    }

    private static async Task<RelayIncoming?> ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Fragments are read into a 64 KiB buffer and accumulated until EndOfMessage.
        var buffer = new byte[65_536];
        using var memory = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            memory.Write(buffer, 0, result.Count);
            // The 2,500,000-byte limit is checked after each fragment, and the WebSocketException
            // counts as a retryable failure in the session loop.
            if (memory.Length > 2_500_000)
            {
                throw new WebSocketException("Relay frame exceeded 2.5 MB.");
            }
            if (result.EndOfMessage) break;
        }

        using var document = JsonDocument.Parse(memory.ToArray());
        // A relay control message looks like {"relayControl":"subscribers","count":n}; any other
        // JSON is read as an envelope.
        if (document.RootElement.TryGetProperty("relayControl", out var control)
            && control.GetString() == "subscribers"
            && document.RootElement.TryGetProperty("count", out var count))
        {
            return new RelayIncoming(null, count.GetInt32());
        }

        // If deserialization yields null, both fields are null and no handler branch matches.
        return new RelayIncoming(JsonSerializer.Deserialize<RemoteEnvelope>(document.RootElement.GetRawText(), JsonOptions), null);
    }
}
