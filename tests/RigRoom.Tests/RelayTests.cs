using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using RigRoom.Servers;
using RigRoom.Core;

namespace RigRoom.Tests;

public sealed class RelayFixture : IAsyncLifetime
{
    public TestRelay Relay { get; private set; } = null!;
    public AgentHost Agent { get; private set; } = null!;
    public PairingBundle Bundle { get; private set; } = null!;
    public string Proof => PayloadCrypto.Sha256Base64(Bundle.AccessToken);

    public async Task InitializeAsync()
    {
        Relay = await TestRelay.StartAsync();
        Agent = await AgentHost.StartAsync(new Dictionary<string, string?> { ["RIGROOM_RELAY_URL"] = Relay.Url });
        Bundle = await Agent.PairAsync();
    }

    public async Task DisposeAsync()
    {
        await Agent.DisposeAsync();
        await Relay.DisposeAsync();
    }
}

// The relay session through RemoteRelayWorker, the phone played through a loopback relay.
public class RelayTests(RelayFixture fixture) : IClassFixture<RelayFixture>
{
    [Fact]
    public async Task TelemetryIsPushedWhileAPhoneWatchesAndStopsWhenItLeaves()
    {
        await using (var phone = await TestPhone.ConnectAsync(fixture.Relay, fixture.Bundle))
        {
            var first = await phone.ReceiveAsync<JsonElement>("telemetry");
            Assert.Equal(fixture.Bundle.DeviceId, first.GetProperty("deviceId").GetString());
            await phone.ReceiveAsync<JsonElement>("telemetry");
            var started = DateTime.UtcNow;
            await phone.ReceiveAsync<JsonElement>("telemetry");
            Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(8));
        }

        // Pushes come every 750 ms while watched; once the phone has left, a quiet two seconds must follow (a busy
        // machine may take a while to pass on that it left).
        var until = DateTime.UtcNow.AddSeconds(15);
        int pushed;
        do
        {
            pushed = fixture.Relay.DeviceFrames(fixture.Proof);
            await Task.Delay(2000);
        }
        while (pushed != fixture.Relay.DeviceFrames(fixture.Proof) && DateTime.UtcNow < until);
        Assert.Equal(pushed, fixture.Relay.DeviceFrames(fixture.Proof));
    }

    [Fact]
    public async Task CommandGetsAReceiptThenTheResultAndWindowsLoginIsCarried()
    {
        await using var phone = await TestPhone.ConnectAsync(fixture.Relay, fixture.Bundle);
        await phone.SendAsync("command", new CommandRequest("windows-login", Argument: "secret", RequestId: "cmd-1"));

        var receipt = await phone.ReceiveAsync<CommandResult>("commandReceipt");
        var result = await phone.ReceiveAsync<CommandResult>("commandResult");

        Assert.Equal(("cmd-1", "received"), (receipt.CommandId, receipt.Status));
        Assert.Equal("cmd-1", result.CommandId);
        Assert.Equal("Remote sign-in is available only on Windows.", result.Message);
        Assert.False(result.Accepted);
    }

    [Fact]
    public async Task BadMacIsNotExecutedAndAFrameOver25MBDropsTheSession()
    {
        await using var phone = await TestPhone.ConnectAsync(fixture.Relay, fixture.Bundle);
        var connects = fixture.Relay.DeviceConnects(fixture.Proof);
        var tampered = PayloadCrypto.Encrypt("command", new CommandRequest("mute", 1, RequestId: "bad-mac"), phone.Key);
        await phone.SendRawAsync(JsonSerializer.Serialize(tampered with { Mac = Convert.ToBase64String(new byte[32]) }, TestPhone.Json));
        await Assert.ThrowsAsync<TimeoutException>(() => phone.ReceiveAsync<CommandResult>("commandReceipt", 1500));
        // The bad MAC ends the session too: wait for its successor, or the next frames could reach the dying one.
        await TestRelay.WaitUntilAsync(() => fixture.Relay.DeviceConnects(fixture.Proof) > connects, 15);

        connects = fixture.Relay.DeviceConnects(fixture.Proof);
        await phone.SendRawAsync(new string(' ', 2_600_000));
        await TestRelay.WaitUntilAsync(() => fixture.Relay.DeviceConnects(fixture.Proof) > connects, 15);

        await phone.SendAsync("command", new CommandRequest("no-such-command", RequestId: "after"));
        var result = await phone.ReceiveAsync<CommandResult>("commandResult");
        Assert.Equal("after", result.CommandId);
        Assert.False(result.Accepted);
    }

    [Fact]
    public async Task FilesLandUnderTheTransferFolderAndRefusedOnesLeaveNoPart()
    {
        var folder = Path.Combine(fixture.Agent.StateDirectory, "received");
        await using var phone = await TestPhone.ConnectAsync(fixture.Relay, fixture.Bundle);
        async Task<FileTransferResult> Step<T>(string type, T value)
        {
            await phone.SendAsync(type, value);
            return await phone.ReceiveAsync<FileTransferResult>("fileTransferResult");
        }
        async Task<FileTransferResult> Send(string id, string name, params string[] chunks)
        {
            Assert.True((await Step("fileTransferStart", new FileTransferStart(id, name, chunks.Sum(c => c.Length)))).Accepted);
            for (var index = 0; index < chunks.Length; index++)
                Assert.True((await Step("fileTransferChunk", new FileTransferChunk(id, index, Base64(chunks[index])))).Accepted);
            return await Step("fileTransferComplete", new FileTransferEnd(id));
        }

        var first = await Send("transfer-1", "../note.txt", "hello ", "relay");
        var second = await Send("transfer-2", "note.txt", "again");
        Assert.Equal(Path.Combine(folder, "note.txt"), first.SavedPath);
        Assert.Equal("hello relay", File.ReadAllText(first.SavedPath!));
        Assert.Equal(Path.Combine(folder, "note (1).txt"), second.SavedPath);

        await Step("fileTransferStart", new FileTransferStart("transfer-3", "order.bin", 4));
        Assert.Equal("chunk-order", (await Step("fileTransferChunk", new FileTransferChunk("transfer-3", 1, Base64("ab")))).Stage);
        await Step("fileTransferStart", new FileTransferStart("transfer-4", "big.bin", 2));
        Assert.Equal("size-overflow", (await Step("fileTransferChunk", new FileTransferChunk("transfer-4", 0, Base64("abc")))).Stage);
        await Step("fileTransferStart", new FileTransferStart("transfer-5", "gone.bin", 4));
        await Step("fileTransferChunk", new FileTransferChunk("transfer-5", 0, Base64("ab")));
        Assert.Equal("cancelled", (await Step("fileTransferCancel", new FileTransferCancel("transfer-5"))).Stage);
        Assert.False((await Step("fileTransferComplete", new FileTransferEnd("transfer-5"))).Accepted);

        Assert.Equal(new[] { "note (1).txt", "note.txt" }, Directory.GetFiles(folder).Select(file => Path.GetFileName(file)).Order());
    }

    [Fact]
    public async Task KeyboardInputIsAnsweredAndAnOldSequenceRefused()
    {
        await using var phone = await TestPhone.ConnectAsync(fixture.Relay, fixture.Bundle);
        RemoteKeyboardBatch Batch(long sequence) => new("keys-1", sequence, [new RemoteKeyboardEvent("text", "hi")]);

        await phone.SendAsync("keyboardInput", Batch(5));
        var fresh = await phone.ReceiveAsync<RemoteKeyboardResult>("keyboardInputResult");
        await phone.SendAsync("keyboardInput", Batch(5));
        var old = await phone.ReceiveAsync<RemoteKeyboardResult>("keyboardInputResult");

        Assert.Equal(("keys-1", 5L), (fresh.SessionId, fresh.Sequence));
        Assert.False(old.Accepted);
        Assert.NotEqual(fresh.Message, old.Message);
    }

    [Fact]
    public async Task IconListedInTelemetryComesBackAsPng()
    {
        await using var phone = await TestPhone.ConnectAsync(fixture.Relay, fixture.Bundle);
        var telemetry = await phone.ReceiveAsync<JsonElement>("telemetry");
        var iconId = telemetry.GetProperty("processes").EnumerateArray()
            .Select(process => process.TryGetProperty("iconId", out var id) ? id.GetString() : null)
            .First(id => id is not null)!;

        await phone.SendAsync("programIconRequest", new ProgramIconRequest("icon-1", iconId));
        var icon = await phone.ReceiveAsync<CommandResult>("programIconResult");

        Assert.True(icon.Accepted, icon.Message);
        Assert.Equal(("icon-1", "image/png"), (icon.CommandId, icon.ContentType));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(icon.Payload!)[..4]);
    }

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
}

// The phone: a relay phone socket speaking envelopes with the paired client's key.
public sealed class TestPhone : IAsyncDisposable
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ClientWebSocket _socket = new();
    private readonly Channel<RemoteEnvelope> _inbox = Channel.CreateUnbounded<RemoteEnvelope>();

    private TestPhone(string key) => Key = key;

    public string Key { get; }

    public static async Task<TestPhone> ConnectAsync(TestRelay relay, PairingBundle bundle)
    {
        var phone = new TestPhone(bundle.EncryptionKey);
        var proof = PayloadCrypto.Sha256Base64(bundle.AccessToken);
        var query = $"deviceId={Uri.EscapeDataString(bundle.DeviceId)}&proof={Uri.EscapeDataString(proof)}";
        await phone._socket.ConnectAsync(new Uri(relay.Url.Replace("http", "ws") + "/ws/phone?" + query), CancellationToken.None);
        _ = TestRelay.PumpAsync(phone._socket, text =>
            Task.FromResult(phone._inbox.Writer.TryWrite(JsonSerializer.Deserialize<RemoteEnvelope>(text, Json)!)));
        await TestRelay.WaitUntilAsync(() => relay.HasDevice(proof), 15);
        return phone;
    }

    public Task SendAsync<T>(string type, T value) =>
        SendRawAsync(JsonSerializer.Serialize(PayloadCrypto.Encrypt(type, value, Key), Json));

    public Task SendRawAsync(string text) =>
        _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    // The next envelope of that type (others are skipped), decrypted.
    public async Task<T> ReceiveAsync<T>(string type, int timeoutMs = 10_000)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        try
        {
            while (true)
            {
                var envelope = await _inbox.Reader.ReadAsync(timeout.Token);
                if (envelope.Type == type) return PayloadCrypto.Decrypt<T>(envelope, Key);
            }
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException("No " + type + " arrived.");
        }
    }

    public ValueTask DisposeAsync()
    {
        _socket.Abort();
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}

// The stand-in relay (stubs/Servers/Relay.cs) on a loopback port, behind a tap that notes the open sockets and every
// frame the relay receives (Seen), so tests can look at what a relay sees.
public sealed class TestRelay : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, int> _open = new(), _connects = new(), _frames = new();
    private WebApplication _app = null!;

    public string Url { get; private set; } = "";
    public HttpClient Client { get; private set; } = null!;
    public ConcurrentQueue<string> Seen { get; } = new();
    public bool HasDevice(string proof) => _open.GetValueOrDefault("/ws/device " + proof) > 0;
    public bool HasPairing(string codeProof) => _open.GetValueOrDefault("/ws/pairing " + codeProof) > 0;
    public int DeviceFrames(string proof) => _frames.GetValueOrDefault("/ws/device " + proof);
    public int DeviceConnects(string proof) => _connects.GetValueOrDefault("/ws/device " + proof);

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The relay did not reach the expected state.");
            await Task.Delay(50);
        }
    }

    public static async Task<TestRelay> StartAsync()
    {
        var relay = new TestRelay();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = relay._app = builder.Build();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            var sockets = context.Features.Get<IHttpWebSocketFeature>()!;
            var key = $"{context.Request.Path} {context.Request.Query["proof"]}{context.Request.Query["code"]}";
            var accepted = false;
            context.Features.Set<IHttpWebSocketFeature>(new Tap(sockets, () =>
            {
                accepted = true;
                relay._connects.AddOrUpdate(key, 1, (_, count) => count + 1);
                relay._open.AddOrUpdate(key, 1, (_, count) => count + 1);
            }, text =>
            {
                relay.Seen.Enqueue(text);
                relay._frames.AddOrUpdate(key, 1, (_, count) => count + 1);
            }));
            try { await next(context); }
            finally { if (accepted) relay._open.AddOrUpdate(key, 0, (_, count) => count - 1); }
        });
        new Relay().Map(app);
        await app.StartAsync();
        relay.Url = app.Urls.First();
        relay.Client = new HttpClient { BaseAddress = new Uri(relay.Url) };
        return relay;
    }

    public static async Task PumpAsync(WebSocket socket, Func<string, Task> deliver)
    {
        var buffer = new byte[1 << 16];
        using var frame = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return;
                frame.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(frame.ToArray());
                frame.SetLength(0);
                await deliver(text);
            }
        }
        catch (Exception error) when (error is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private sealed class Tap(IHttpWebSocketFeature inner, Action accepted, Action<string> received) : IHttpWebSocketFeature
    {
        public bool IsWebSocketRequest => inner.IsWebSocketRequest;

        public async Task<WebSocket> AcceptAsync(WebSocketAcceptContext context)
        {
            var socket = new TapSocket(await inner.AcceptAsync(context), received);
            accepted();
            return socket;
        }
    }

    // Passes everything to the accepted socket and hands each whole text frame it receives to the tap.
    private sealed class TapSocket(WebSocket inner, Action<string> received) : WebSocket
    {
        private readonly MemoryStream _frame = new();
        public override WebSocketCloseStatus? CloseStatus => inner.CloseStatus;
        public override string? CloseStatusDescription => inner.CloseStatusDescription;
        public override WebSocketState State => inner.State;
        public override string? SubProtocol => inner.SubProtocol;
        public override void Abort() => inner.Abort();
        public override void Dispose() => inner.Dispose();
        public override Task CloseAsync(WebSocketCloseStatus status, string? description, CancellationToken token) => inner.CloseAsync(status, description, token);
        public override Task CloseOutputAsync(WebSocketCloseStatus status, string? description, CancellationToken token) => inner.CloseOutputAsync(status, description, token);
        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken token) => inner.SendAsync(buffer, type, end, token);

        public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token)
        {
            var result = await inner.ReceiveAsync(buffer, token);
            _frame.Write(buffer.Array!, buffer.Offset, result.Count);
            if (!result.EndOfMessage) return result;
            if (result.MessageType == WebSocketMessageType.Text) received(Encoding.UTF8.GetString(_frame.ToArray()));
            _frame.SetLength(0);
            return result;
        }
    }
}
