using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using RigRoom.Agent;
using RigRoom.Agent.Services;
using RigRoom.Core;

namespace RigRoom.Tests;

// Pairing through the relay (CloudPairingWorker) and turning phone connections off, through a loopback relay.
public class CloudPairingTests
{
    [Fact]
    public async Task PhoneKnowingOnlyTheCodePairsThroughTheRelayAndTheCodeIsUsedUp()
    {
        await using var relay = await TestRelay.StartAsync();
        await using var agent = await AgentHost.StartAsync(new Dictionary<string, string?> { ["RIGROOM_RELAY_URL"] = relay.Url });
        var code = await CurrentCodeAsync(agent);
        var key = CloudPairingWorker.DeriveKey(code);
        await TestRelay.WaitUntilAsync(() => relay.HasPairing(PayloadCrypto.Sha256Base64(code)), 15);

        var wrongCode = await PairAsync(relay, code, new PairRequest("ZZZZ2222", "Phone"), key);
        var wrongKey = await PairAsync(relay, code, new PairRequest(code, "Phone"), CloudPairingWorker.DeriveKey("ZZZZ2222"));
        var noCode = await PairAsync(relay, code, new PairRequest(null!, "Phone"), key);
        Assert.Equal(("pairingError", "pairingError", "pairingError"), (wrongCode.Type, wrongKey.Type, noCode.Type));
        (await agent.Client.GetAsync("/health")).EnsureSuccessStatusCode();

        // Every answer that arrives reaches the phone, and each new code is registered soon after a pairing.
        PairingBundle bundle = null!;
        for (var round = 0; round < 6; round++)
        {
            code = await CurrentCodeAsync(agent);
            key = CloudPairingWorker.DeriveKey(code);
            await TestRelay.WaitUntilAsync(() => relay.HasPairing(PayloadCrypto.Sha256Base64(code)), 3);
            var typed = code[..4].ToLowerInvariant() + " " + code[4..];
            var reply = await PairAsync(relay, code, new PairRequest(typed, "Cloud phone"), CloudPairingWorker.DeriveKey(typed));
            Assert.Equal("pairingBundle", reply.Type);
            bundle = PayloadCrypto.Decrypt<PairingBundle>(reply, key);
            Assert.True(agent.Service<AgentIdentityStore>().ValidateAccessToken(bundle.AccessToken));
            Assert.DoesNotContain(relay.Seen, text => text.Contains(bundle.AccessToken) || text.Contains(bundle.EncryptionKey) || text.Contains(code));
        }

        var next = PayloadCrypto.Sha256Base64(await CurrentCodeAsync(agent));
        await TestRelay.WaitUntilAsync(() => relay.HasPairing(next) && !relay.HasPairing(PayloadCrypto.Sha256Base64(code)), 15);
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(relay, code, new PairRequest(code, "Again"), key)).StatusCode);

        var direct = await agent.PairAsync();
        Assert.Equal(
            JsonSerializer.Serialize(direct with { AccessToken = bundle.AccessToken, EncryptionKey = bundle.EncryptionKey }),
            JsonSerializer.Serialize(bundle));
    }

    [Fact]
    public async Task AWssRelayAddressIsReachedOnlyOverTls()
    {
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        await using var agent = await AgentHost.StartAsync(new Dictionary<string, string?>
        {
            ["RIGROOM_RELAY_URL"] = $"wss://127.0.0.1:{((IPEndPoint)relay.LocalEndpoint).Port}",
        });
        await agent.PairAsync();
        // The pairing socket, then the paired phone's session socket (and their retries).
        for (var connection = 0; connection < 4; connection++)
        {
            using var socket = await relay.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            var first = new byte[1];
            Assert.Equal(1, await socket.GetStream().ReadAsync(first).AsTask().WaitAsync(TimeSpan.FromSeconds(20)));
            Assert.Equal(0x16, first[0]); // a TLS handshake record, not "GET /ws/..."
        }
        relay.Stop();
    }

    [Fact]
    public async Task TurningPhoneConnectionsOffClosesRelaySessionsAndRefusesCloudPairing()
    {
        await using var relay = await TestRelay.StartAsync();
        await using var agent = await AgentHost.StartAsync(new Dictionary<string, string?> { ["RIGROOM_RELAY_URL"] = relay.Url });
        var proof = PayloadCrypto.Sha256Base64((await agent.PairAsync()).AccessToken);
        var code = await CurrentCodeAsync(agent);
        await TestRelay.WaitUntilAsync(() => relay.HasDevice(proof) && relay.HasPairing(PayloadCrypto.Sha256Base64(code)), 15);

        (await agent.Client.PostAsJsonAsync("/api/v1/settings", new AgentSettings(PhoneConnectionsEnabled: false))).EnsureSuccessStatusCode();

        await TestRelay.WaitUntilAsync(() => !relay.HasDevice(proof) && !relay.HasPairing(PayloadCrypto.Sha256Base64(code)), 15);
        var refused = await PostAsync(relay, code, new PairRequest(code, "Phone"), CloudPairingWorker.DeriveKey(code));
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
        Assert.Equal(code, await CurrentCodeAsync(agent));
        await Task.Delay(1500);
        Assert.False(relay.HasDevice(proof));

        (await agent.Client.PostAsJsonAsync("/api/v1/settings", new AgentSettings(PhoneConnectionsEnabled: true))).EnsureSuccessStatusCode();
        await TestRelay.WaitUntilAsync(() => relay.HasDevice(proof) && relay.HasPairing(PayloadCrypto.Sha256Base64(code)), 15);
    }

    private static async Task<string> CurrentCodeAsync(AgentHost agent) =>
        (await agent.Client.GetFromJsonAsync<SetupResponse>("/api/v1/setup"))!.PairingCode;

    // The phone's POST /api/pair: the code's proof and the request encrypted with a key derived from the code.
    private static Task<HttpResponseMessage> PostAsync(TestRelay relay, string code, PairRequest request, string key) =>
        relay.Client.PostAsJsonAsync("/api/pair", new
        {
            code = PayloadCrypto.Sha256Base64(code),
            request = PayloadCrypto.Encrypt("pairRequest", request, key),
        });

    private static async Task<RemoteEnvelope> PairAsync(TestRelay relay, string code, PairRequest request, string key) =>
        (await (await PostAsync(relay, code, request, key)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<RemoteEnvelope>())!;
}
