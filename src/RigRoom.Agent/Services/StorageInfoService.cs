/*
 * Maps each local fixed drive letter to the model and a rough media class of the physical disk
 * behind it, using WMI on Windows. Read walks from logical disk to partition to physical drive,
 * keeps the result for ten minutes under a lock, and gives the same dictionary to every caller in
 * that window. DetectMediaType turns the model and media text into a label.
 */
using System.Management;

namespace RigRoom.Agent.Services;

public sealed class StorageInfoService
{
    private readonly object _gate = new();
    /// <summary>
    /// Keys compare case-insensitively once the first scan replaces this empty map.
    /// </summary>
    private IReadOnlyDictionary<string, StorageDescriptor> _cache = new Dictionary<string, StorageDescriptor>();
    private DateTimeOffset _cachedAt = DateTimeOffset.MinValue;

    public IReadOnlyDictionary<string, StorageDescriptor> Read()
    {
        lock (_gate)
        {
            // The lock is held across the check and the scan, so concurrent callers wait for one
            // scan instead of each querying WMI.
            if (DateTimeOffset.UtcNow - _cachedAt < TimeSpan.FromMinutes(10)) return _cache;
            var descriptors = new Dictionary<string, StorageDescriptor>(StringComparer.OrdinalIgnoreCase);
            // Off Windows a fresh empty map is returned, and the cache and timestamp stay as they
            // were.
            if (!OperatingSystem.IsWindows()) return descriptors;
            try
            {
                using var disks = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_LogicalDisk WHERE DriveType=3");
                using var found = disks.Get();
                foreach (ManagementObject disk in found)
                {
                    using (disk)
                    {
                        var driveId = disk["DeviceID"]?.ToString();
                        if (string.IsNullOrWhiteSpace(driveId)) continue;
                        using var partitions = disk.GetRelated("Win32_DiskPartition");
                        foreach (ManagementObject partition in partitions)
                        using (partition)
                        using (var physicals = partition.GetRelated("Win32_DiskDrive"))
                        foreach (ManagementObject physical in physicals)
                        using (physical)
                        {
                            var model = physical["Model"]?.ToString()?.Trim() ?? "Storage";
                            var mediaType = DetectMediaType(model, physical["MediaType"]?.ToString());
                            // Break leaves only the drive loop, so each partition records its
                            // first drive; for a volume spread over several partitions, the last
                            // partition visited sets the entry.
                            descriptors[driveId] = new StorageDescriptor(model, mediaType);
                            break;
                        }
                    }
                }
            }
            catch (ManagementException) { }
            // After a ManagementException, whatever was collected so far is still cached for the
            // full ten minutes.
            _cache = descriptors;
            _cachedAt = DateTimeOffset.UtcNow;
            return _cache;
        }
    }

    private static string DetectMediaType(string model, string? media)
    {
        // The checks run on the joined text in this order, so a model naming both NVMe and SSD
        // gets "NVMe SSD". Media text "Fixed hard disk media" with a plain model yields "HDD", and
        // anything unmatched falls back to "Storage".
        var text = $"{model} {media}";
        if (text.Contains("NVME", StringComparison.OrdinalIgnoreCase)) return "NVMe SSD";
        if (text.Contains("SSD", StringComparison.OrdinalIgnoreCase) || text.Contains("SOLID STATE", StringComparison.OrdinalIgnoreCase)) return "SSD";
        if (text.Contains("FIXED HARD DISK", StringComparison.OrdinalIgnoreCase) || text.Contains("HDD", StringComparison.OrdinalIgnoreCase)) return "HDD";
        return "Storage";
    }
}
