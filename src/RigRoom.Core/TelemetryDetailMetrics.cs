/*
 * Immutable value-equality records that carry telemetry details: hardware sensor readings, the
 * Windows session state, display layouts and scheduled power actions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RigRoom.Core;

public sealed record HardwareSensorMetric(
    string Hardware,
    string Name,
    string Type,
    double Value,
    string Unit);

/// <summary>
/// AccountName defaults to null, so callers may leave it out.
/// </summary>
public sealed record WindowsSessionMetric(
    string State,
    bool RemoteLoginAvailable,
    string? AccountName = null);

public sealed record DisplayMetric(
    int Index,
    string Name,
    int Width,
    int Height,
    bool Primary);

public sealed record PowerScheduleMetric(
    string Action,
    DateTimeOffset ExecuteAt);
