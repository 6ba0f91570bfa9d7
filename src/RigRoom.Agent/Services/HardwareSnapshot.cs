using System.Management;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using RigRoom.Agent.Interop;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

/// <summary>CPU temperature, per-core usage, GPU and other hardware sensor readings.</summary>
public sealed record HardwareSnapshot(
    double? CpuTemperature,
    string? CpuTemperatureSource,
    IReadOnlyList<double> CpuCoreUsage,
    GpuMetric Gpu,
    IReadOnlyList<HardwareSensorMetric> Sensors);
