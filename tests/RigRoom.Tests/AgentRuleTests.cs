using System.Text.Json;
using RigRoom.Agent;
using RigRoom.Agent.Services;
using RigRoom.Core;

namespace RigRoom.Tests;

// The rules the agent's HTTP endpoints rest on: identity store, pairing code, power schedule store.
public sealed class AgentRuleTests : IDisposable
{
    private readonly string _state = Path.Combine(Path.GetTempPath(), "rigroom-rules-" + Guid.NewGuid().ToString("N"));

    private AgentOptions Options(TimeSpan? pairingLifetime = null) =>
        new() { StateDirectory = _state, PairingLifetime = pairingLifetime ?? TimeSpan.FromMinutes(10) };

    [Fact]
    public async Task IdentityIsKeptAcrossStartsAndReadableByTheStarter()
    {
        var first = new AgentIdentityStore(Options());
        var client = await first.AddClientAsync("Phone A", CancellationToken.None);

        var second = new AgentIdentityStore(Options());
        Assert.Equal(first.DeviceId, second.DeviceId);
        Assert.Equal(client, Assert.Single(second.Clients));
        // StarterAgent reads identity.json with default JsonSerializer options.
        var stored = JsonSerializer.Deserialize<AgentIdentity>(File.ReadAllText(Path.Combine(_state, "identity.json")))!;
        Assert.Equal(first.DeviceId, stored.DeviceId);
        Assert.Equal(client.AccessToken, Assert.Single(stored.Clients).AccessToken);
        Assert.False(File.Exists(Path.Combine(_state, "identity.json.tmp")));

        // A file another process holds for a moment is not replaced by a new identity without the phones.
        using (File.Open(Path.Combine(_state, "identity.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => new AgentIdentityStore(Options()));
        Assert.Equal(client, Assert.Single(new AgentIdentityStore(Options()).Clients));
    }

    [Fact]
    public async Task OnlyAPairedClientsWholeTokenIsValid()
    {
        var store = new AgentIdentityStore(Options());
        Assert.False(store.ValidateAccessToken("anything"));
        var first = await store.AddClientAsync("A", CancellationToken.None);
        var second = await store.AddClientAsync("B", CancellationToken.None);
        Assert.NotEqual(first.AccessToken, second.AccessToken);
        Assert.NotEqual(first.EncryptionKey, second.EncryptionKey);
        Assert.True(store.ValidateAccessToken(first.AccessToken));
        Assert.True(store.ValidateAccessToken(second.AccessToken));
        Assert.False(store.ValidateAccessToken(first.AccessToken[..^1]));
        Assert.False(store.ValidateAccessToken(first.AccessToken + "0"));
        Assert.False(store.ValidateAccessToken(first.AccessToken.ToUpperInvariant()));
        Assert.False(store.ValidateAccessToken(""));
    }

    [Fact]
    public void PairingCodeIsSingleUseAndForgivesSpacingAndCase()
    {
        var pairing = new PairingCodeService(Options());
        var code = pairing.Current.Code;
        var typed = $"{code[..4].ToLowerInvariant()} {code[4..]}";
        Assert.False(pairing.Consume("XXXX0000"));
        Assert.Equal(code, pairing.Current.Code); // a wrong try keeps the code
        Assert.True(pairing.Consume(typed));
        Assert.False(pairing.Consume(code));
        Assert.NotEqual(code, pairing.Current.Code);
    }

    [Fact]
    public async Task ExpiredPairingCodeIsRefusedAndReplaced()
    {
        var pairing = new PairingCodeService(Options(TimeSpan.FromMilliseconds(200)));
        var (code, expiresAt) = pairing.Current;
        await Task.Delay(400);
        Assert.False(pairing.Consume(code));
        var renewed = pairing.Current;
        Assert.NotEqual(code, renewed.Code);
        Assert.True(renewed.ExpiresAt > expiresAt);
    }

    [Fact]
    public void PowerScheduleIsKeptUntilItIsDue()
    {
        var executeAt = DateTimeOffset.UtcNow.AddMinutes(30);
        new PowerScheduleStateStore(Options()).Set(" Shutdown ", executeAt);
        Assert.Equal(new PowerScheduleMetric("shutdown", executeAt), new PowerScheduleStateStore(Options()).Current);

        var path = Path.Combine(_state, "power-schedule.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new PowerScheduleMetric("restart", DateTimeOffset.UtcNow.AddSeconds(-1))));
        Assert.Null(new PowerScheduleStateStore(Options()).Current);
        Assert.False(File.Exists(path));

        File.WriteAllText(path, "{ not json");
        Assert.Null(new PowerScheduleStateStore(Options()).Current);
    }

    [Fact]
    public void PowerScheduleRefusesUnknownActionsAndPastTimes()
    {
        var store = new PowerScheduleStateStore(Options());
        Assert.Throws<ArgumentException>(() => store.Set("sleep", DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Set("restart", DateTimeOffset.UtcNow.AddMinutes(-1)));
        Assert.Null(store.Current);
    }

    public void Dispose()
    {
        try { Directory.Delete(_state, recursive: true); } catch (DirectoryNotFoundException) { }
    }
}
