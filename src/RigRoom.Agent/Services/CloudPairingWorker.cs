using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

// Pairing through the relay for a phone on another network: the phone knows only the pairing code.
// The relay routes by Sha256Base64(code) and sees only envelopes encrypted with a key derived from the code.
public sealed class CloudPairingWorker : BackgroundService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly AgentOptions _options;
    private readonly AgentIdentityStore _identity;
    private readonly AgentFeatureSettings _settings;
    private readonly PairingCodeService _pairing;
    private readonly LocalAddressService _addresses;
    private readonly RouterWakeDiscovery _routerDiscovery;
    private readonly ILogger<CloudPairingWorker> _logger;

    public CloudPairingWorker(
        AgentOptions options,
        AgentIdentityStore identity,
        AgentFeatureSettings settings,
        PairingCodeService pairing,
        LocalAddressService addresses,
        RouterWakeDiscovery routerDiscovery,
        ILogger<CloudPairingWorker> logger)
    {
        _options = options;
        _identity = identity;
        _settings = settings;
        _pairing = pairing;
        _addresses = addresses;
        _routerDiscovery = routerDiscovery;
        _logger = logger;
    }

    // The key both sides derive from the normalized pairing code; it is never the code proof the relay sees.
    public static string DeriveKey(string code)
    {
        var normalized = new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes("rigroom-cloud-pairing")));
    }

    // The one place the pairing bundle is built, for POST /api/v1/pair and for pairing through the relay.
    public static async Task<PairingBundle> CreateBundleAsync(
        AgentOptions options,
        AgentIdentityStore identity,
        LocalAddressService addresses,
        RouterWakeDiscovery routerDiscovery,
        string clientName,
        CancellationToken cancellationToken)
    {
        var client = await identity.AddClientAsync(clientName, cancellationToken);
        var network = addresses.GetPreferredNetwork();
        var router = routerDiscovery.Current;
        var mac = network?.Network.GetPhysicalAddress().GetAddressBytes();
        return new PairingBundle(
            identity.DeviceId,
            options.DeviceName,
            client.AccessToken,
            client.EncryptionKey,
            addresses.GetPreferredUrl(options.Port),
            options.RelayUrl,
            mac is { Length: > 0 } ? string.Join(":", mac.Select(value => value.ToString("X2"))) : null,
            network?.BroadcastAddress?.ToString(),
            9,
            network?.Address.ToString(),
            network?.GatewayAddress?.ToString(),
            router.Model,
            router.PublicWakeAddress,
            router.SupportsNativeWake,
            addresses.GetWakeMacAddresses());
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (string.IsNullOrWhiteSpace(_options.RelayUrl))
        {
            return;
        }

        var consecutiveFailures = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_settings.PhoneConnectionsEnabled)
            {
                try
                {
                    await RunConnectedAsync(stoppingToken);
                    consecutiveFailures = 0;
                }
                catch (Exception exception) when (exception is WebSocketException or HttpRequestException or JsonException or IOException or UriFormatException or OperationCanceledException)
                {
                    if (stoppingToken.IsCancellationRequested) break;
                    consecutiveFailures = Math.Min(consecutiveFailures + 1, 4);
                    _logger.LogDebug("Cloud pairing unavailable: {Message}", exception.Message);
                }
            }

            var delay = consecutiveFailures == 0
                ? TimeSpan.FromMilliseconds(300)
                : TimeSpan.FromSeconds(Math.Min(8, Math.Pow(2, consecutiveFailures - 1)));
            await Task.Delay(delay, stoppingToken);
        }
    }

    private async Task RunConnectedAsync(CancellationToken cancellationToken)
    {
        var code = _pairing.Current.Code;
        using var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        await socket.ConnectAsync(BuildPairingUri(code), cancellationToken);
        var receiveTask = ReceiveAsync(socket, cancellationToken);
        // Renew the socket when the code is used up or expires, and leave when phone connections are turned off.
        while (socket.State == WebSocketState.Open
               && _settings.PhoneConnectionsEnabled
               && string.Equals(_pairing.Current.Code, code, StringComparison.Ordinal))
        {
            var completed = await Task.WhenAny(receiveTask, Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            if (completed != receiveTask) continue;
            var envelope = await receiveTask;
            if (envelope is null) return;
            var reply = await AnswerAsync(envelope, code, cancellationToken);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(reply, JsonOptions);
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
            receiveTask = ReceiveAsync(socket, cancellationToken);
        }

        if (socket.State == WebSocketState.Open)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "pairing code changed", cancellationToken);
        }
    }

    private async Task<RemoteEnvelope> AnswerAsync(RemoteEnvelope envelope, string code, CancellationToken cancellationToken)
    {
        var key = DeriveKey(code);
        if (!_settings.PhoneConnectionsEnabled)
        {
            return PayloadCrypto.Encrypt("pairingError", new { error = "Phone connections are turned off on this PC." }, key);
        }

        PairRequest request;
        try
        {
            request = PayloadCrypto.Decrypt<PairRequest>(envelope, key);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or JsonException)
        {
            return PayloadCrypto.Encrypt("pairingError", new { error = "Pairing code is invalid or expired." }, key);
        }

        if (request.Code is null || !_pairing.Consume(request.Code))
        {
            return PayloadCrypto.Encrypt("pairingError", new { error = "Pairing code is invalid or expired." }, key);
        }

        var bundle = await CreateBundleAsync(_options, _identity, _addresses, _routerDiscovery, request.ClientName, cancellationToken);
        return PayloadCrypto.Encrypt("pairingBundle", bundle, key);
    }

    private Uri BuildPairingUri(string code)
    {
        var baseUri = new Uri(_options.RelayUrl!, UriKind.Absolute);
        var builder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme is "https" or "wss" ? "wss" : "ws",
            Path = "/ws/pairing",
            Query = $"deviceId={Uri.EscapeDataString(_identity.DeviceId)}&code={Uri.EscapeDataString(PayloadCrypto.Sha256Base64(code))}",
        };
        return builder.Uri;
    }

    private static async Task<RemoteEnvelope?> ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[16_384];
        using var memory = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            memory.Write(buffer, 0, result.Count);
            if (memory.Length > 65_536)
            {
                throw new WebSocketException("Pairing frame exceeded 64 KB.");
            }
            if (result.EndOfMessage) break;
        }

        return JsonSerializer.Deserialize<RemoteEnvelope>(memory.ToArray(), JsonOptions);
    }
}
