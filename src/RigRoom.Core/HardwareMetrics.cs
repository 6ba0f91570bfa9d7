using System.Collections.Generic;

#nullable enable

namespace RigRoom.Core
{
    /// <summary>
    /// Represents core CPU metrics.
    /// </summary>
    public sealed record CpuMetric(
        double UsagePercent,
        double? TemperatureCelsius,
        string? Name = "",
        int CoreCount = 0,
        int LogicalProcessorCount = 0,
        int MaxClockMegahertz = 0,
        int CurrentClockMegahertz = 0,
        IReadOnlyList<double>? CoreUsagePercent = null,
        string? TemperatureSource = null
    );

    /// <summary>
    /// Represents a single GPU performance metric.
    /// </summary>
    public sealed record GpuMetric(
        string Name,
        double UsagePercent,
        double? TemperatureCelsius,
        long UsedVramBytes,
        long TotalVramBytes,
        double? CoreClockMegahertz = null,
        double? MemoryClockMegahertz = null,
        double? FanRpm = null,
        double? PowerWatts = null
    );

    /// <summary>
    /// Represents system-wide physical memory used.
    /// </summary>
    public sealed record MemoryMetric(
        long UsedBytes,
        long TotalBytes,
        int SpeedMegahertz = 0,
        int ModuleCount = 0
    );

    /// <summary>
    /// Represents metrics for a single storage volume.
    /// </summary>
    public sealed record DiskMetric(
        string Name,
        string Label,
        long UsedBytes,
        long TotalBytes,
        bool Ready,
        string? MediaType = "Storage",
        string? Model = "",
        double ReadBytesPerSecond = 0.0,
        double WriteBytesPerSecond = 0.0
    );
}
