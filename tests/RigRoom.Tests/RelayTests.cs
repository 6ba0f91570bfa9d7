using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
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

// Jobs 1-5 of the relay session through RemoteRelayWorker, the phone played through a loopback relay.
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

// A tiny loopback relay speaking the stand-in's protocol (stubs/Servers/Relay.cs), one phone per proof;
// it keeps every frame it received (Seen) so tests can look at what a relay sees.
public sealed class TestRelay : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, WebSocket> _devices = new(), _phones = new(), _pairing = new();
    private readonly ConcurrentDictionary<string, int> _deviceFrames = new(), _deviceConnects = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private WebApplication _app = null!;
    private TaskCompletionSource<string>? _reply;

    public string Url { get; private set; } = "";
    public HttpClient Client { get; private set; } = null!;
    public ConcurrentQueue<string> Seen { get; } = new();
    public bool HasDevice(string proof) => _devices.ContainsKey(proof);
    public bool HasPairing(string codeProof) => _pairing.ContainsKey(codeProof);
    public int DeviceFrames(string proof) => _deviceFrames.GetValueOrDefault(proof);
    public int DeviceConnects(string proof) => _deviceConnects.GetValueOrDefault(proof);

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
        app.Map("/ws/device", async (HttpContext context) =>
        {
            var proof = context.Request.Query["proof"].ToString();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            relay._devices[proof] = socket;
            relay._deviceConnects.AddOrUpdate(proof, 1, (_, count) => count + 1);
            if (relay._phones.ContainsKey(proof)) await relay.SendAsync(socket, Subscribers(1));
            await relay.RelayAsync(socket, text =>
            {
                relay._deviceFrames.AddOrUpdate(proof, 1, (_, count) => count + 1);
                return relay._phones.TryGetValue(proof, out var phone) ? relay.SendAsync(phone, text) : Task.CompletedTask;
            });
            relay._devices.TryRemove(new(proof, socket));
        });
        app.Map("/ws/phone", async (HttpContext context) =>
        {
            var proof = context.Request.Query["proof"].ToString();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            relay._phones[proof] = socket;
            if (relay._devices.TryGetValue(proof, out var device)) await relay.SendAsync(device, Subscribers(1));
            await relay.RelayAsync(socket, text =>
                relay._devices.TryGetValue(proof, out var target) ? relay.SendAsync(target, text) : Task.CompletedTask);
            if (relay._phones.TryRemove(new(proof, socket)) && relay._devices.TryGetValue(proof, out device))
                await relay.SendAsync(device, Subscribers(0));
        });
        app.Map("/ws/pairing", async (HttpContext context) =>
        {
            var code = context.Request.Query["code"].ToString();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            relay._pairing[code] = socket;
            await relay.RelayAsync(socket, text => Task.FromResult(relay._reply?.TrySetResult(text)));
            relay._pairing.TryRemove(new(code, socket));
        });
        app.MapPost("/api/pair", async (HttpContext context) =>
        {
            using var body = await JsonDocument.ParseAsync(context.Request.Body);
            if (!relay._pairing.TryGetValue(body.RootElement.GetProperty("code").GetString()!, out var socket)) return Results.NotFound();
            relay._reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await relay.SendAsync(socket, body.RootElement.GetProperty("request").GetRawText());
            return Results.Content(await relay._reply.Task.WaitAsync(TimeSpan.FromSeconds(10)), "application/json");
        });
        await app.StartAsync();
        relay.Url = app.Urls.First();
        relay.Client = new HttpClient { BaseAddress = new Uri(relay.Url) };
        return relay;
    }

    private static string Subscribers(int count) => $$"""{"relayControl":"subscribers","count":{{count}}}""";

    private async Task SendAsync(WebSocket socket, string text)
    {
        await _sending.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception error) when (error is WebSocketException or IOException or OperationCanceledException) { }
        finally { _sending.Release(); }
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

    private Task RelayAsync(WebSocket socket, Func<string, Task> deliver) =>
        PumpAsync(socket, text =>
        {
            Seen.Enqueue(text);
            return deliver(text);
        });

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        foreach (var socket in _devices.Values.Concat(_phones.Values).Concat(_pairing.Values)) socket.Abort();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
