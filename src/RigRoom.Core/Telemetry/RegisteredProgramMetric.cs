/*
 * Immutable record describing a registered program, whether it is running and its process IDs,
 * with free-form State and Kind strings defaulting to "stopped" and "application".
 */
using System.Collections.Generic;

namespace RigRoom.Core;

public sealed record RegisteredProgramMetric(
    string Id,
    string Name,
    string Path,
    bool IsRunning,
    IReadOnlyList<int> ProcessIds,
    string State = "stopped",
    string? IconId = null,
    bool CanTerminate = true,
    string Kind = "application");
