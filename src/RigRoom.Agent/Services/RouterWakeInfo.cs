/*
 * Describes a router for waking: gateway address, model, public wake address, native wake support;
 * Empty has none.
 */
using System.Net.NetworkInformation;

namespace RigRoom.Agent.Services;

public sealed record RouterWakeInfo(
    string? GatewayAddress,
    string? Model,
    string? PublicWakeAddress,
    bool SupportsNativeWake)
{
    public static readonly RouterWakeInfo Empty = new(null, null, null, false);
}
