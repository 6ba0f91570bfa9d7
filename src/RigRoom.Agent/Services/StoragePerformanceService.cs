/*
 * Samples per-volume read and write throughput from the Windows formatted logical-disk counters,
 * keyed case-insensitively by instance name. The last sample is served for two seconds under a
 * lock, so frequent callers share one WMI query.
 */
using System.Management;

namespace RigRoom.Agent.Services;

/// <summary>
/// Both values are bytes per second, taken from the counters' formatted values.
/// </summary>
public sealed record StorageRate(double ReadBytesPerSecond, double WriteBytesPerSecond);

public sealed class StoragePerformanceService
{
    private readonly object _gate = new();
    private DateTimeOffset _updatedAt = DateTimeOffset.MinValue;
    private IReadOnlyDictionary<string, StorageRate> _cache = new Dictionary<string, StorageRate>();

    public IReadOnlyDictionary<string, StorageRate> Read()
    {
        lock (_gate)
        {
            if (DateTimeOffset.UtcNow - _updatedAt < TimeSpan.FromSeconds(2)) return _cache;
            var rates = new Dictionary<string, StorageRate>(StringComparer.OrdinalIgnoreCase);
            // Off Windows an empty map is returned without touching the cache or timestamp.
            if (!OperatingSystem.IsWindows()) return rates;
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name,DiskReadBytesPersec,DiskWriteBytesPersec FROM Win32_PerfFormattedData_PerfDisk_LogicalDisk");
                using var results = searcher.Get();
                foreach (ManagementObject item in results)
                using (item)
                {
                    var name = item["Name"]?.ToString();
                    // The "_Total" instance aggregates all volumes, so skipping it leaves one
                    // entry per volume.
                    if (string.IsNullOrWhiteSpace(name) || name == "_Total") continue;
                    rates[name] = new StorageRate(
                        ToDouble(item["DiskReadBytesPersec"]),
                        ToDouble(item["DiskWriteBytesPersec"]));
                }
            }
            catch (ManagementException) { }
            // After a ManagementException, the rows read so far are cached just like a full
            // result.
            _cache = rates;
            _updatedAt = DateTimeOffset.UtcNow;
            return _cache;
        }
    }

    /// <summary>
    /// Missing counters read as 0. The invariant culture keeps a string value from being parsed
    /// with the machine's decimal separator.
    /// </summary>
    private static double ToDouble(object? value) => value is null ? 0 : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
}
