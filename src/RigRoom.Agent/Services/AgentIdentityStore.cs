using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RigRoom.Agent.Services;

// identity.json: this PC's device id and the phones paired with it (StarterAgent reads the same file).
public sealed class AgentIdentityStore
{
    public const string FileName = "identity.json";
    private readonly string _path;
    private readonly object _gate = new();
    private AgentIdentity _identity;

    public AgentIdentityStore(AgentOptions options)
    {
        _path = Path.Combine(options.StateDirectory, FileName);
        var stored = Read();
        _identity = stored ?? new AgentIdentity(Guid.NewGuid().ToString("N"), Array.Empty<PairedClient>());
        if (stored is null) Save(_identity);
    }

    public string DeviceId
    {
        get { lock (_gate) return _identity.DeviceId; }
    }

    public IReadOnlyList<PairedClient> Clients
    {
        get { lock (_gate) return _identity.Clients; }
    }

    public Task<PairedClient> AddClientAsync(string name, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var client = new PairedClient(
            string.IsNullOrWhiteSpace(name) ? "Phone" : name.Trim(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            DateTimeOffset.UtcNow);
        lock (_gate)
        {
            var next = _identity with { Clients = _identity.Clients.Append(client).ToArray() };
            Save(next);
            _identity = next;
        }
        return Task.FromResult(client);
    }

    public bool ValidateAccessToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        var supplied = Encoding.UTF8.GetBytes(token);
        var valid = false;
        foreach (var client in Clients)
        {
            valid |= CryptographicOperations.FixedTimeEquals(supplied, Encoding.UTF8.GetBytes(client.AccessToken));
        }
        return valid;
    }

    private AgentIdentity? Read()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var identity = JsonSerializer.Deserialize<AgentIdentity>(File.ReadAllText(_path));
            return identity is null || string.IsNullOrWhiteSpace(identity.DeviceId)
                ? null
                : identity with { Clients = identity.Clients ?? Array.Empty<PairedClient>() };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Save(AgentIdentity identity)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(identity));
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
