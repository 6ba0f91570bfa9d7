/*
 * Records describing this device's identity and the clients paired with it.
 */
namespace RigRoom.Agent.Services;

public sealed record PairedClient(string Name, string AccessToken, string EncryptionKey, DateTimeOffset PairedAt);

public sealed record AgentIdentity(string DeviceId, IReadOnlyList<PairedClient> Clients);
