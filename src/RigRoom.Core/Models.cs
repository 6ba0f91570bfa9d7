/*
 * Declares immutable positional records for a device's telemetry snapshot and for the outcome of a
 * command.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RigRoom.Core;

/// <summary>
/// Required members come first; the optional trailing ones default to null or false, except
/// MainProgramRunning, RemotePowerEnabled and MobileRemoteControlEnabled, which default to true
/// when a caller omits them.
/// </summary>
public sealed record TelemetrySnapshot(
    DateTimeOffset CollectedAt,
    string DeviceId,
    string DeviceName,
    bool Online,
    CpuMetric Cpu,
    GpuMetric Gpu,
    MemoryMetric Memory,
    IReadOnlyList<DiskMetric> Disks,
    NetworkMetric Network,
    long UptimeSeconds,
    IReadOnlyList<ProcessMetric> Processes,
    AudioMetric Audio,
    string SensorStatus,
    IReadOnlyList<RegisteredProgramMetric>? RegisteredPrograms = null,
    bool IsElevated = false,
    bool StartsWithWindows = false,
    IReadOnlyList<HardwareSensorMetric>? HardwareSensors = null,
    WindowsSessionMetric? WindowsSession = null,
    IReadOnlyList<DisplayMetric>? Displays = null,
    bool MainProgramRunning = true,
    bool SupportsIndividualMonitorPower = false,
    PowerScheduleMetric? PowerSchedule = null,
    bool RemotePowerEnabled = true,
    bool MobileRemoteControlEnabled = true,
    string? FileTransferDirectory = null,
    string? ProgramVersion = null,
    string? ProgramBuild = null);

/// <summary>
/// Only Accepted and Message are required; every other member defaults to null, so a bare accept or
/// reject needs just those two.
/// </summary>
public sealed record CommandResult(
    bool Accepted,
    string Message,
    string? Payload = null,
    string? ContentType = null,
    string? FileName = null,
    string? CommandId = null,
    string? Status = null,
    DateTimeOffset? ReceivedAt = null,
    DateTimeOffset? CompletedAt = null,
    string? ErrorCode = null,
    string? Code = null,
    string? Stage = null);
