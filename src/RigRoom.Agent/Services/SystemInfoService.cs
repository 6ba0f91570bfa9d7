/*
 * Collects processor and memory facts once, through WMI on Windows, when the service is
 * constructed. Both properties are filled by static readers from their initializers and never
 * refresh. Off Windows, or when WMI finds no processor or fails, the logical and core counts both
 * fall back to Environment.ProcessorCount with clock speeds of 0, and memory reports zeros.
 */
using System.Management;

namespace RigRoom.Agent.Services;

public sealed record CpuSystemInfo(string Name, int CoreCount, int LogicalProcessorCount, int MaxClockMegahertz, int CurrentClockMegahertz);
public sealed record MemorySystemInfo(int SpeedMegahertz, int ModuleCount);

public sealed class SystemInfoService
{
    /// <summary>
    /// This runs at construction, so the current clock speed is a snapshot from that moment.
    /// </summary>
    public CpuSystemInfo Cpu { get; } = ReadCpu();
    public MemorySystemInfo Memory { get; } = ReadMemory();

    private static CpuSystemInfo ReadCpu()
    {
        if (!OperatingSystem.IsWindows()) return new CpuSystemInfo("Processor", Environment.ProcessorCount, Environment.ProcessorCount, 0, 0);
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,CurrentClockSpeed FROM Win32_Processor");
            using var results = searcher.Get();
            // Only the first processor object is used, so a multi-socket machine reports one
            // socket's name and counts.
            using var item = results.Cast<ManagementObject>().FirstOrDefault();
            if (item is null) return new CpuSystemInfo("Processor", Environment.ProcessorCount, Environment.ProcessorCount, 0, 0);
            return new CpuSystemInfo(
                item["Name"]?.ToString()?.Trim() ?? "Processor",
                ToInt(item["NumberOfCores"]),
                ToInt(item["NumberOfLogicalProcessors"]),
                ToInt(item["MaxClockSpeed"]),
                ToInt(item["CurrentClockSpeed"]));
        }
        catch (ManagementException) { return new CpuSystemInfo("Processor", Environment.ProcessorCount, Environment.ProcessorCount, 0, 0); }
    }

    private static MemorySystemInfo ReadMemory()
    {
        if (!OperatingSystem.IsWindows()) return new MemorySystemInfo(0, 0);
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ConfiguredClockSpeed,Speed FROM Win32_PhysicalMemory");
            using var results = searcher.Get();
            // The modules are materialized into an array so each one can be disposed in the
            // finally block after the speed is computed.
            var modules = results.Cast<ManagementObject>().ToArray();
            try
            {
                // Each module contributes the higher of its configured and rated speed, and the
                // highest of those is taken. For modules (3200, 3600) and (0, 2400) the result is
                // 3600. DefaultIfEmpty makes an empty result give 0 instead of throwing.
                var speed = modules.Select(module => Math.Max(ToInt(module["ConfiguredClockSpeed"]), ToInt(module["Speed"]))).DefaultIfEmpty().Max();
                return new MemorySystemInfo(speed, modules.Length);
            }
            finally { foreach (var module in modules) module.Dispose(); }
        }
        catch (ManagementException) { return new MemorySystemInfo(0, 0); }
    }

    /// <summary>
    /// Null properties read as 0.
    /// </summary>
    private static int ToInt(object? value) => value is null ? 0 : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
}
