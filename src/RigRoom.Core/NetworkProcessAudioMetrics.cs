/*
 * Immutable records holding network, process and audio device values; only the leading positional
 * parameters are required, and the rest default to zero, false or null.
 */
using System.Collections.Generic;

namespace RigRoom.Core;

/// <summary>
/// Nullable members such as PingMilliseconds and WakeOnLanArmed default to null, so an unset value
/// stays distinct from a measured zero or false.
/// </summary>
public sealed record NetworkMetric(
    double DownloadBytesPerSecond,
    double UploadBytesPerSecond,
    string InterfaceName,
    long LinkSpeedBitsPerSecond = 0,
    double? PingMilliseconds = null,
    long TotalReceivedBytes = 0,
    long TotalSentBytes = 0,
    string? MacAddress = null,
    string? Ipv4Address = null,
    string? BroadcastAddress = null,
    bool? WakeOnLanArmed = null,
    string? WakeOnLanNote = null,
    string? GatewayAddress = null,
    string? HomeRouterModel = null,
    string? HomeRouterWakeAddress = null,
    bool HomeRouterWakeSupported = false,
    IReadOnlyList<string>? WakeMacAddresses = null);

/// <summary>
/// GpuPercent and NetworkBytesPerSecond default to null, but CpuPercent defaults to 0.
/// </summary>
public sealed record ProcessMetric(
    int Id,
    string Name,
    long WorkingSetBytes,
    bool CanTerminate = false,
    double CpuPercent = 0,
    string? Path = null,
    string? WindowTitle = null,
    bool Registered = false,
    double? GpuPercent = null,
    double? NetworkBytesPerSecond = null,
    long RunningSeconds = 0,
    bool IsAutoStart = false,
    string? IconId = null);

/// <summary>
/// Record equality compares all five values, so the same Id with a different volume is unequal.
/// </summary>
public sealed record AudioDeviceMetric(
    string Id,
    string Name,
    bool IsDefault,
    int VolumePercent,
    bool Muted);
