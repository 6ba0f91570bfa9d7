/*
 * Immutable setup result carrying device identity, a pairing code with its expiry, URLs and
 * feature flags; phone connections default to enabled.
 */
using System;

namespace RigRoom.Core;

public sealed record SetupResponse(
    string DeviceId,
    string DeviceName,
    string PairingCode,
    DateTimeOffset PairingCodeExpiresAt,
    string DirectUrl,
    string PairingUri,
    bool PowerCommandsEnabled,
    string RelayUrl,
    bool PhoneConnectionsEnabled = true);
