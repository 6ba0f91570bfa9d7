/*
 * Polls CPU, GPU, storage, motherboard and controller sensors through LibreHardwareMonitor and
 * condenses them into a HardwareSnapshot. Read holds a lock and returns the cached snapshot for
 * three seconds after a successful poll. Otherwise it refreshes the hardware tree recursively,
 * flattens it, and picks a CPU temperature, per-core loads, one GPU summary and up to 160 detail
 * readings. Small helpers search a device's sensors by type and name substring. Any failure during
 * a poll leaves the previous snapshot in place.
 */
using LibreHardwareMonitor.Hardware;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class HardwareMonitorService : IDisposable
{
    private readonly Computer _computer;
    private readonly object _gate = new();
    /// <summary>
    /// Empty snapshot returned until the first successful poll, so Read never returns null.
    /// </summary>
    private HardwareSnapshot _cached = new(null, null, Array.Empty<double>(), null, Array.Empty<HardwareSensorMetric>());
    /// <summary>
    /// MinValue makes the first Read poll immediately instead of returning the cache.
    /// </summary>
    private DateTimeOffset _updatedAt = DateTimeOffset.MinValue;

    public HardwareMonitorService()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsStorageEnabled = true,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true
        };

        // A failed Open is swallowed; Read still polls whatever the Computer exposes, and its own
        // catch keeps the empty snapshot.
        try
        {
            _computer.Open();
        }
        catch
        {
            // Leave the agent alive even if the driver/sensor provider cannot open yet.
        }
    }

    public HardwareSnapshot Read()
    {
        lock (_gate)
        {
            // Within 3 seconds of the last successful poll the sensors are not touched; e.g. a
            // call 1.5 seconds after a poll returns the cached snapshot.
            if (DateTimeOffset.UtcNow - _updatedAt < TimeSpan.FromSeconds(3))
            {
                return _cached;
            }

            try
            {
                // Update recurses into sub-hardware so nested devices carry fresh values before
                // the queries below read them.
                foreach (var hardware in _computer.Hardware)
                {
                    Update(hardware);
                }

                // Materialized once so the several queries below do not walk the tree again.
                var allHardware = Flatten(_computer.Hardware).ToArray();
                var cpuSensors = allHardware.Where(hardware => hardware.HardwareType == HardwareType.Cpu)
                    .SelectMany(hardware => hardware.Sensors);
                // Ordering by the boolean descending puts "Package" names first, so a chip
                // exposing both a Tctl/Tdie and a Package temperature reports the Package one.
                var cpuTemp = cpuSensors.Where(sensor => sensor.SensorType == SensorType.Temperature && sensor.Value.HasValue && (sensor.Name.Contains("Package", StringComparison.OrdinalIgnoreCase) || sensor.Name.Contains("Tctl", StringComparison.OrdinalIgnoreCase) || sensor.Name.Contains("Tdie", StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(sensor => sensor.Name.Contains("Package", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
                // Fallback when no CPU node has a matching temperature: the first motherboard or
                // SuperIO temperature whose name mentions CPU or Package.
                cpuTemp ??= allHardware.Where(hardware => hardware.HardwareType == HardwareType.Motherboard || hardware.HardwareType == HardwareType.SuperIO)
                    .SelectMany(hardware => hardware.Sensors)
                    .FirstOrDefault(sensor => sensor.SensorType == SensorType.Temperature && sensor.Value.HasValue && (sensor.Name.Contains("CPU", StringComparison.OrdinalIgnoreCase) || sensor.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)));

                // Only per-core loads count, so "Max" aggregates and totals without "Core" are
                // excluded; values are ordered by sensor index and rounded to one decimal, e.g.
                // 37.46 becomes 37.5.
                var cpuLoads = allHardware.Where(hardware => hardware.HardwareType == HardwareType.Cpu)
                    .SelectMany(hardware => hardware.Sensors)
                    .Where(sensor => sensor.SensorType == SensorType.Load && sensor.Value.HasValue && sensor.Name.Contains("Core", StringComparison.OrdinalIgnoreCase) && !sensor.Name.Contains("Max", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(sensor => sensor.Index)
                    .Select(sensor => Math.Round(sensor.Value!.Value, 1))
                    .ToArray();

                // Only the first GPU in tree order is summarized; with none, the GPU metric stays
                // null.
                var gpu = allHardware.FirstOrDefault(hardware => hardware.HardwareType == HardwareType.GpuNvidia || hardware.HardwareType == HardwareType.GpuAmd || hardware.HardwareType == HardwareType.GpuIntel);
                var gpuMetric = gpu is null ? null : BuildGpu(gpu);
                // The cap of 160 applies in flattened tree order, so sensors of later devices are
                // dropped when earlier ones fill the list.
                var details = allHardware.SelectMany(hardware => hardware.Sensors
                    .Where(sensor => sensor.Value.HasValue && IsUseful(sensor.SensorType))
                    .Select(sensor => new HardwareSensorMetric(hardware.Name, sensor.Name, sensor.SensorType.ToString(), Math.Round(sensor.Value!.Value, 2), Unit(sensor.SensorType))))
                    .Take(160)
                    .ToArray();

                // The label joins the device name and the sensor name with a middle dot.
                _cached = new HardwareSnapshot(
                    cpuTemp?.Value is null ? null : cpuTemp.Value,
                    cpuTemp is null ? null : cpuTemp.Hardware.Name + " · " + cpuTemp.Name,
                    cpuLoads,
                    gpuMetric,
                    details);
                // The timestamp advances only on success, so after a failed poll the next call
                // tries again.
                _updatedAt = DateTimeOffset.UtcNow;
            }
            catch
            {
                // Hardware polling is best-effort.
            }

            return _cached;
        }
    }

    /// <summary>
    /// Each value tries a named sensor first and falls back to the first sensor of that type. A
    /// missing load becomes 0, missing memory becomes 0 bytes, and the other values stay null.
    /// </summary>
    private static GpuMetric? BuildGpu(IHardware gpu)
    {
        var core = Find(gpu, SensorType.Load, "GPU Core") ?? FindFirst(gpu, SensorType.Load);
        var temperature = Find(gpu, SensorType.Temperature, "GPU Core") ?? FindFirst(gpu, SensorType.Temperature);
        var usedMemoryBytes = ReadDataBytes(gpu, "GPU Memory Used");
        var totalMemoryBytes = ReadDataBytes(gpu, "GPU Memory Total");
        var clock = Find(gpu, SensorType.Clock, "GPU Core") ?? FindFirst(gpu, SensorType.Clock);
        var memoryClock = Find(gpu, SensorType.Clock, "GPU Memory");
        var fan = FindFirst(gpu, SensorType.Fan);
        var power = Find(gpu, SensorType.Power, "GPU") ?? FindFirst(gpu, SensorType.Power);
        return new GpuMetric(gpu.Name, core ?? 0, temperature, usedMemoryBytes, totalMemoryBytes, clock, memoryClock, fan, power);
    }

    /// <summary>
    /// Tries a SmallData sensor as megabytes first, then a Data sensor as gigabytes; e.g. 8192 MB
    /// gives 8589934592 bytes. Returns 0 when neither sensor exists.
    /// </summary>
    private static long ReadDataBytes(IHardware hardware, string name)
    {
        var megabytes = Find(hardware, SensorType.SmallData, name);
        if (megabytes.HasValue)
        {
            return (long)(megabytes.Value * 1024f * 1024f);
        }

        var gigabytes = Find(hardware, SensorType.Data, name);
        return gigabytes.HasValue ? (long)(gigabytes.Value * 1024f * 1024f * 1024f) : 0;
    }

    /// <summary>
    /// Returns the value of the first sensor of the type whose name contains the substring,
    /// ignoring case. Returns null when nothing matches or the sensor has no value.
    /// </summary>
    private static float? Find(IHardware hardware, SensorType type, string name)
    {
        return hardware.Sensors.FirstOrDefault(sensor => sensor.SensorType == type && sensor.Name.Contains(name, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    private static float? FindFirst(IHardware hardware, SensorType type)
    {
        return hardware.Sensors.FirstOrDefault(sensor => sensor.SensorType == type)?.Value;
    }

    /// <summary>
    /// Refreshes the node first and then each of its descendants, depth first.
    /// </summary>
    private static void Update(IHardware hardware)
    {
        hardware.Update();
        foreach (var subHardware in hardware.SubHardware)
        {
            Update(subHardware);
        }
    }

    /// <summary>
    /// Lazily yields each node before its descendants (pre-order), so parents come before their
    /// children.
    /// </summary>
    private static IEnumerable<IHardware> Flatten(IEnumerable<IHardware> hardware)
    {
        foreach (var item in hardware)
        {
            yield return item;
            foreach (var child in Flatten(item.SubHardware))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Sensor types kept in the detail list; any other type is excluded.
    /// </summary>
    private static bool IsUseful(SensorType type)
    {
        return type switch
        {
            SensorType.Voltage or SensorType.Load or SensorType.Clock or SensorType.Temperature or SensorType.Fan or SensorType.Data or SensorType.SmallData or SensorType.Throughput or SensorType.Power => true,
            _ => false
        };
    }

    /// <summary>
    /// Types without a mapping get an empty unit.
    /// </summary>
    private static string Unit(SensorType type)
    {
        return type switch
        {
            SensorType.Temperature => "℃",
            SensorType.Load => "%",
            SensorType.Clock => "MHz",
            SensorType.Fan => "RPM",
            SensorType.Power => "W",
            SensorType.Voltage => "V",
            SensorType.Data => "GB",
            SensorType.SmallData => "MB",
            SensorType.Throughput => "B/s",
            _ => ""
        };
    }

    /// <summary>
    /// Close failures are swallowed so disposal never throws.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _computer.Close();
        }
        catch
        {
            // Ignore close failures during shutdown.
        }
    }
}
