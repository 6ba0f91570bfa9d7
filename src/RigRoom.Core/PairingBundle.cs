/*
 * Immutable record holding a device's identity, access token, encryption key, and direct and relay
 * URLs, with optional wake settings.
 */
using System.Collections.Generic;

namespace RigRoom.Core;

/// <summary>
/// Every wake and home-router field defaults to null except WakePort, which defaults to 9, and
/// HomeRouterWakeSupported, which defaults to false.
/// </summary>
public sealed record PairingBundle(
    string DeviceId,
    string DeviceName,
    string AccessToken,
    string EncryptionKey,
    string DirectUrl,
    string RelayUrl,
    string? WakeMacAddress = null,
    string? WakeBroadcastAddress = null,
    int WakePort = 9,
    string? WakeIpv4Address = null,
    string? HomeGatewayAddress = null,
    string? HomeRouterModel = null,
    string? HomeRouterWakeAddress = null,
    bool HomeRouterWakeSupported = false,
    IReadOnlyList<string>? WakeMacAddresses = null);
