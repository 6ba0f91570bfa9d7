/*
 * Builds one telemetry snapshot per Collect call by merging readings from the injected services
 * with Win32 calls, registry lookups and helper processes. CPU usage, network throughput and
 * per-process CPU are rates, each taken from the difference against counters saved on the previous
 * call. The constructor seeds those baselines, and every Collect advances them under a lock so
 * overlapping calls cannot mix up a baseline. Slow probes are reused for a while by timestamp:
 * wake-on-LAN state for two minutes, the fallback GPU query for five seconds and the
 * startup-registry check for thirty seconds. Most failing probes give zeros, nulls or "unknown"
 * instead of throwing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LibreHardwareMonitor.Hardware;
using RigRoom.Core;
using Microsoft.Win32;

namespace RigRoom.Agent.Services;

public sealed class SystemTelemetryCollector
{
    private readonly AgentIdentityStore _identity;
    private readonly AgentOptions _options;
    private readonly AudioService _audio;
    private readonly HardwareMonitorService _hardware;
    private readonly StorageInfoService _storage;
    private readonly StoragePerformanceService _storagePerformance;
    private readonly ProgramRegistryService _programs;
    private readonly SystemInfoService _systemInfo;
    private readonly LocalAddressService _addresses;
    private readonly RouterWakeDiscovery _routerDiscovery;
    private readonly NetworkQualityService _networkQuality;
    private readonly ProcessGpuService _processGpu;
    private readonly ProcessNetworkService _processNetwork;
    private readonly StartupProgramInspector _startupPrograms;
    private readonly ProgramIconService _icons;
    private readonly RemoteLogonService _remoteLogon;
    private readonly PowerScheduleStateStore _powerSchedule;
    private readonly AgentFeatureSettings _features;

    /// <summary>
    /// Cumulative system idle, kernel and user times from the previous sample; ReadCpu subtracts
    /// them to get usage over the interval.
    /// </summary>
    private ulong _previousIdle;
    private ulong _previousKernel;
    private ulong _previousUser;
    /// <summary>
    /// Byte counters and Stopwatch timestamp of the previous network sample, used to turn totals
    /// into per-second rates.
    /// </summary>
    private long _previousNetworkReceived;
    private long _previousNetworkSent;
    private long _previousNetworkTimestamp;
    /// <summary>
    /// Last fallback GPU result and when it was taken; a timestamp of 0 means no query has run yet.
    /// </summary>
    private GpuMetric? _cachedGpu;
    private long _lastGpuTimestamp;
    /// <summary>
    /// Last answer of the startup-registry check, reused inside its thirty-second window.
    /// </summary>
    private bool _startsWithWindows;
    /// <summary>
    /// Serializes Collect, because the rate baselines and caches below are read and rewritten on
    /// every call.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Per process id, the processor time and Stopwatch timestamp seen on the last pass; entries
    /// for ids that disappear are pruned each pass.
    /// </summary>
    private readonly Dictionary<int, (TimeSpan Processor, long Timestamp)> _processCpu = [];
    /// <summary>
    /// MinValue makes the first call of each cached check fall outside its window, so it always
    /// probes once.
    /// </summary>
    private DateTimeOffset _startupCheckedAt = DateTimeOffset.MinValue;
    private DateTimeOffset _wakeCheckedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Last wake-on-LAN result, returned unchanged while the two-minute window is open.
    /// </summary>
    private (bool? Supported, string? Reason) _wakeState = (null, "unknown");

    public SystemTelemetryCollector(
        AgentIdentityStore identity,
        AgentOptions options,
        AudioService audio,
        HardwareMonitorService hardware,
        StorageInfoService storage,
        StoragePerformanceService storagePerformance,
        ProgramRegistryService programs,
        SystemInfoService systemInfo,
        LocalAddressService addresses,
        RouterWakeDiscovery routerDiscovery,
        NetworkQualityService networkQuality,
        ProcessGpuService processGpu,
        ProcessNetworkService processNetwork,
        StartupProgramInspector startupPrograms,
        ProgramIconService icons,
        RemoteLogonService remoteLogon,
        PowerScheduleStateStore powerSchedule,
        AgentFeatureSettings features)
    {
        _identity = identity;
        _options = options;
        _audio = audio;
        _hardware = hardware;
        _storage = storage;
        _storagePerformance = storagePerformance;
        _programs = programs;
        _systemInfo = systemInfo;
        _addresses = addresses;
        _routerDiscovery = routerDiscovery;
        _networkQuality = networkQuality;
        _processGpu = processGpu;
        _processNetwork = processNetwork;
        _startupPrograms = startupPrograms;
        _icons = icons;
        _remoteLogon = remoteLogon;
        _powerSchedule = powerSchedule;
        _features = features;
        (_previousIdle, _previousKernel, _previousUser) = ReadCpuTimes();
        (_previousNetworkReceived, _previousNetworkSent, _, _, _, _) = ReadNetworkTotals();
        _previousNetworkTimestamp = Stopwatch.GetTimestamp();
    }

    public TelemetrySnapshot Collect()
    {
        lock (_gate)
        {
            // The hardware snapshot is read first because ReadCpu uses its temperature and core
            // data and the GPU fallback depends on whether it found a GPU.
            var hardware = _hardware.Read();
            var cpu = ReadCpu(hardware);
            var memory = ReadMemory();
            var disks = ReadDisks(_storage.Read(), _storagePerformance.Read());
            var network = ReadNetwork();
            // The external GPU query runs only when the hardware monitor reports no GPU.
            var gpu = hardware.Gpu ?? ReadGpuCached();
            var processes = ReadTopProcesses();
            // With no CPU temperature a fixed note is used; otherwise the note names the
            // temperature source, and a GPU note is appended when no GPU was found either.
            var sensorNote = cpu.TemperatureCelsius is null
                ? "CPU 온도 센서를 찾지 못했습니다. 메인보드/드라이버가 값을 공개할 때만 표시합니다."
                : $"CPU 온도 센서: {cpu.TemperatureSource}";
            if (gpu is null)
            {
                sensorNote += " GPU 센서를 찾지 못했습니다.";
            }

            var (programVersion, programBuild) = ProgramRelease;
            // Arguments are positional and must stay in the order of the TelemetrySnapshot
            // constructor; uptime is whole seconds since boot from TickCount64, and the
            // BootServiceMode flag is passed negated.
            return new(
                DateTimeOffset.UtcNow,
                _identity.DeviceId,
                _options.DeviceName,
                true,
                cpu,
                gpu,
                memory,
                disks,
                network,
                Environment.TickCount64 / 1000,
                processes,
                _audio.Read(),
                sensorNote,
                _programs.Snapshot(),
                IsElevated(),
                ReadStartsWithWindows(),
                hardware.Sensors,
                _remoteLogon.ReadSession(),
                ReadDisplays(),
                !_options.BootServiceMode,
                true,
                _powerSchedule.Current,
                _features.RemotePowerEnabled,
                _features.PhoneConnectionsEnabled,
                _features.FileTransferDirectory,
                programVersion,
                programBuild);
        }
    }

    /// <summary>
    /// Computed once when the type is initialized, so version data is not re-read on every Collect.
    /// </summary>
    private static readonly (string? Version, string? Build) ProgramRelease = ReadProgramRelease();

    private static (string? Version, string? Build) ReadProgramRelease()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        var informational = assembly?
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var parts = informational.Split('+', 2, StringSplitOptions.TrimEntries);
            return (parts[0], parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : null);
        }

        var version = assembly?.GetName().Version;
        return version is null
            ? (null, null)
            : (version.ToString(3), version.Revision > 0 ? version.Revision.ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// Kernel time from GetSystemTimes includes idle time, so busy time is kernel plus user minus
    /// idle. Example: a delta of 600 idle out of 1000 total gives 40.0%. A zero total delta reports
    /// 0, and the rounded result is clamped to 0–100.
    /// </summary>
    private CpuMetric ReadCpu(HardwareSnapshot hardware)
    {
        var (idle, kernel, user) = ReadCpuTimes();
        var deltaIdle = idle - _previousIdle;
        var deltaTotal = kernel - _previousKernel + user - _previousUser;
        _previousIdle = idle;
        _previousKernel = kernel;
        _previousUser = user;
        var usagePercent = deltaTotal == 0 ? 0.0 : 100.0 * (deltaTotal - deltaIdle) / deltaTotal;
        var cpuInfo = _systemInfo.Cpu;
        return new(
            Math.Clamp(Math.Round(usagePercent, 1), 0, 100),
            hardware.CpuTemperature,
            cpuInfo.Name,
            cpuInfo.CoreCount,
            cpuInfo.LogicalProcessorCount,
            cpuInfo.MaxClockMegahertz,
            cpuInfo.CurrentClockMegahertz,
            hardware.CpuCoreUsage,
            hardware.CpuTemperatureSource);
    }

    private MemoryMetric ReadMemory()
    {
        // GlobalMemoryStatusEx requires Length to be set to the struct size before the call; if
        // the call fails, all four values are 0.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status))
        {
            return new(0, 0, 0, 0);
        }

        // Used memory is total minus available physical bytes; checked makes a value that cannot
        // fit in a long throw OverflowException instead of wrapping.
        return checked(new MemoryMetric(
            (long)(status.TotalPhysical - status.AvailablePhysical),
            (long)status.TotalPhysical,
            _systemInfo.Memory.SpeedMegahertz,
            _systemInfo.Memory.ModuleCount));
    }

    /// <summary>
    /// Covers fixed drives only. The id drops the trailing backslash ("C:\" becomes "C:"), and that
    /// id is the key looked up in both dictionaries. A missing descriptor gives "Storage" and an
    /// empty model, and a missing rate gives 0 bytes per second.
    /// </summary>
    private static IReadOnlyList<DiskMetric> ReadDisks(
        IReadOnlyDictionary<string, StorageDescriptor> descriptors,
        IReadOnlyDictionary<string, StorageRate> rates)
    {
        return DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Fixed)
            .Select(drive =>
            {
                try
                {
                    // Size properties throw IOException for a drive that is not ready; the catch
                    // then returns a placeholder with the same id, zero sizes and IsReady false.
                    var id = drive.Name.TrimEnd('\\');
                    descriptors.TryGetValue(id, out var descriptor);
                    rates.TryGetValue(id, out var rate);
                    var name = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "로컬 디스크" : drive.VolumeLabel;
                    return new DiskMetric(
                        id,
                        name,
                        drive.TotalSize - drive.AvailableFreeSpace,
                        drive.TotalSize,
                        drive.IsReady,
                        descriptor?.MediaType ?? "Storage",
                        descriptor?.Model ?? "",
                        rate?.ReadBytesPerSecond ?? 0,
                        rate?.WriteBytesPerSecond ?? 0);
                }
                catch (IOException)
                {
                    return new DiskMetric(drive.Name.TrimEnd('\\'), "사용 불가", 0, 0, false, "Storage", "", 0, 0);
                }
            })
            .ToArray();
    }

    /// <summary>
    /// Rates are byte deltas divided by elapsed seconds: 5,000,000 bytes received over 2 s gives
    /// 2,500,000 per second. A counter that went down, for example after the preferred interface
    /// changed, is clamped to a delta of 0. The baselines are updated on every call.
    /// </summary>
    private NetworkMetric ReadNetwork()
    {
        var (received, sent, network, localAddress, broadcastAddress, gatewayAddress) = ReadNetworkTotals();
        var timestamp = Stopwatch.GetTimestamp();
        var seconds = (double)(timestamp - _previousNetworkTimestamp) / Stopwatch.Frequency;
        var receiveRate = seconds <= 0 ? 0 : Math.Max(0, received - _previousNetworkReceived) / seconds;
        var sendRate = seconds <= 0 ? 0 : Math.Max(0, sent - _previousNetworkSent) / seconds;
        _previousNetworkReceived = received;
        _previousNetworkSent = sent;
        _previousNetworkTimestamp = timestamp;
        // The MAC is formatted as colon-separated uppercase hex pairs such as "00:1A:2B:3C:4D:5E";
        // an empty or absent address becomes null.
        var physicalAddress = network?.GetPhysicalAddress().GetAddressBytes();
        var wakeMacAddresses = _addresses.GetWakeMacAddresses();
        var (nativeWakeOnLan, nativeWakeReason) = ReadWakeOnLanState(network);
        var router = _routerDiscovery.Current;
        return new NetworkMetric(
            Math.Round(receiveRate),
            Math.Round(sendRate),
            network?.Name ?? "오프라인",
            network?.Speed ?? 0,
            _networkQuality.ReadPing(),
            received,
            sent,
            physicalAddress is { Length: > 0 }
                ? string.Join(":", physicalAddress.Select(value => value.ToString("X2")))
                : null,
            localAddress?.ToString(),
            broadcastAddress?.ToString(),
            nativeWakeOnLan,
            nativeWakeReason,
            gatewayAddress?.ToString(),
            router.Model,
            router.PublicWakeAddress,
            router.SupportsNativeWake,
            wakeMacAddresses);
    }

    /// <summary>
    /// "no-network" is returned at once and never cached. Otherwise the timestamp is set before
    /// probing, so failed probes also stay cached for two minutes. The order of checks sets which
    /// reason wins: fast startup, then a disabled magic-packet setting, then the device not being
    /// wake-armed, then shutdown wake.
    /// </summary>
    private (bool? Supported, string? Reason) ReadWakeOnLanState(System.Net.NetworkInformation.NetworkInterface? network)
    {
        if (network is null)
        {
            return (null, "no-network");
        }

        if (DateTimeOffset.UtcNow - _wakeCheckedAt < TimeSpan.FromMinutes(2))
        {
            return _wakeState;
        }

        _wakeCheckedAt = DateTimeOffset.UtcNow;
        try
        {
            using var powercfg = Process.Start(new ProcessStartInfo
            {
                FileName = "powercfg.exe",
                Arguments = "/devicequery wake_armed",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            if (powercfg is null)
            {
                return _wakeState = (null, "unknown");
            }

            // Output is read to the end before waiting, so a full output pipe cannot stall the
            // child while this thread waits for it to exit.
            var output = powercfg.StandardOutput.ReadToEnd();
            // If powercfg is still running after 2.5 s, it is killed with its process tree and the
            // result is "unknown".
            if (!powercfg.WaitForExit(2500))
            {
                powercfg.Kill(entireProcessTree: true);
                return _wakeState = (null, "unknown");
            }

            // powercfg lists one device per line; the adapter counts as armed when a trimmed line
            // matches its description or name, ignoring case.
            var armedDevices = output.Split('\n', StringSplitOptions.TrimEntries);
            var wakeArmed = armedDevices.Contains(network.Description, StringComparer.OrdinalIgnoreCase)
                || armedDevices.Contains(network.Name, StringComparer.OrdinalIgnoreCase);
            var registry = ReadWakeRegistry(network.Id);
            if (IsFastStartupEnabled())
            {
                return _wakeState = (false, "fast-startup-enabled");
            }

            if (registry.MagicPacket == false)
            {
                return _wakeState = (false, "magic-packet-disabled");
            }

            if (!wakeArmed)
            {
                return _wakeState = (false, "device-wake-disabled");
            }

            // A value that is present and off allows wake from sleep only. An absent value (null)
            // gives "windows-ready", and a value that is on gives the "bios-unverified" reason.
            if (registry.ShutdownWake == false)
            {
                return _wakeState = (true, "sleep-only");
            }

            return _wakeState = (true, registry.ShutdownWake == true ? "windows-ready-bios-unverified" : "windows-ready");
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.ComponentModel.Win32Exception
            or UnauthorizedAccessException)
        {
            return _wakeState = (null, "unknown");
        }
    }

    private static (bool? MagicPacket, bool? ShutdownWake) ReadWakeRegistry(string networkId)
    {
        // This is the network adapter device-class key; each numbered subkey is one adapter
        // instance, matched to the interface through NetCfgInstanceId. If the class key or a
        // matching adapter is not found, both values are null.
        const string networkClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        using var root = Registry.LocalMachine.OpenSubKey(networkClass);
        if (root is null)
        {
            return (null, null);
        }

        foreach (var childName in root.GetSubKeyNames())
        {
            using var child = root.OpenSubKey(childName);
            if (child is null)
            {
                continue;
            }

            var candidateId = child.GetValue("NetCfgInstanceId")?.ToString();
            if (!string.Equals(candidateId, networkId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return (ReadRegistrySwitch(child, "*WakeOnMagicPacket"), ReadRegistrySwitch(child, "S5WakeOnLan"));
        }

        return (null, null);
    }

    /// <summary>
    /// Tri-state reading: an absent value is null, the string "0" is false, and any other value is
    /// true.
    /// </summary>
    private static bool? ReadRegistrySwitch(RegistryKey key, string name)
    {
        var value = key.GetValue(name)?.ToString();
        return value is null ? null : value != "0";
    }

    /// <summary>
    /// HiberbootEnabled equal to "1" means fast startup is on; a missing key or value, or any
    /// exception, counts as off.
    /// </summary>
    private static bool IsFastStartupEnabled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power");
            return key?.GetValue("HiberbootEnabled")?.ToString() == "1";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// With no preferred network everything is empty. If the IPv4 statistics call fails, the
    /// counters are 0 but the interface and addresses are still returned, so the name and address
    /// fields can be filled.
    /// </summary>
    private (long Received, long Sent, System.Net.NetworkInformation.NetworkInterface? Network,
        System.Net.IPAddress? LocalAddress, System.Net.IPAddress? BroadcastAddress, System.Net.IPAddress? GatewayAddress) ReadNetworkTotals()
    {
        var preferred = _addresses.GetPreferredNetwork();
        if (preferred is null)
        {
            return (0, 0, null, null, null, null);
        }

        try
        {
            var stats = preferred.Network.GetIPv4Statistics();
            return (stats.BytesReceived, stats.BytesSent, preferred.Network, preferred.Address,
                preferred.BroadcastAddress, preferred.GatewayAddress);
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return (0, 0, preferred.Network, preferred.Address, preferred.BroadcastAddress,
                preferred.GatewayAddress);
        }
    }
    /// <summary>
    /// CPU percent is processor time used divided by wall time and logical processor count.
    /// Example: 200 ms used over 1000 ms on 4 processors gives 5%. A process seen for the first
    /// time reports 0, and so does a negative delta, such as an id now owned by a process with less
    /// accumulated time.
    /// </summary>
    private IReadOnlyList<ProcessMetric> ReadTopProcesses()
    {
        var samples = new List<(int Id, string Name, long Memory, bool CanTerminate, double CpuPercent, string? Path, string? Title, bool Registered, long RuntimeSeconds)>();
        var observedIds = new HashSet<int>();
        var timestamp = Stopwatch.GetTimestamp();
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // A process that exits or denies access partway through throws one of the caught
                // exceptions and is left out of the list entirely.
                try
                {
                    string? path = null;
                    // Reading the main module can fail on protected processes; the path then stays
                    // null, and the registered, startup and icon checks get null.
                    try { path = process.MainModule?.FileName; } catch { }
                    var cpu = 0.0;
                    var processorTime = process.TotalProcessorTime;
                    if (_processCpu.TryGetValue(process.Id, out var previous))
                    {
                        var elapsed = Stopwatch.GetElapsedTime(previous.Timestamp, timestamp).TotalMilliseconds;
                        var used = (processorTime - previous.Processor).TotalMilliseconds;
                        if (elapsed > 0 && used >= 0)
                        {
                            cpu = Math.Clamp(used / elapsed / Environment.ProcessorCount * 100.0, 0, 100);
                        }
                    }
                    // The new sample is stored even when no percent could be computed, so the next
                    // pass has a baseline.
                    _processCpu[process.Id] = (processorTime, timestamp);
                    observedIds.Add(process.Id);
                    var runtime = 0L;
                    // StartTime is local time, so it is compared with DateTime.Now; failures leave
                    // runtime 0, and negative values are floored to 0.
                    try { runtime = Math.Max(0L, (long)(DateTime.Now - process.StartTime).TotalSeconds); } catch { }
                    samples.Add((
                        process.Id,
                        process.ProcessName,
                        process.WorkingSet64,
                        ProcessTerminationPolicy.IsSafeCandidate(process.Id, process.ProcessName,
                            process.SessionId, current.Id, current.SessionId),
                        Math.Round(cpu, 1),
                        path,
                        string.IsNullOrWhiteSpace(process.MainWindowTitle) ? null : process.MainWindowTitle,
                        _programs.IsRegisteredPath(path),
                        runtime));
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                }
            }
        }

        // Ids not seen this pass are removed, so the map cannot grow without bound and a reused id
        // starts over. ToArray is needed because removing keys while enumerating the dictionary
        // would throw.
        foreach (var staleId in _processCpu.Keys.Where(id => !observedIds.Contains(id)).ToArray())
        {
            _processCpu.Remove(staleId);
        }

        // Per-process GPU and network values are keyed by process id; an id missing from either
        // result gets the default value.
        var gpu = _processGpu.Read(observedIds);
        var network = _processNetwork.Read();
        // Registered programs sort first, then higher CPU, then larger working set, and only the
        // first 80 are kept.
        return samples
            .Select(item => new ProcessMetric(
                item.Id,
                item.Name,
                item.Memory,
                item.CanTerminate,
                item.CpuPercent,
                item.Path,
                item.Title,
                item.Registered,
                gpu.GetValueOrDefault(item.Id),
                network.GetValueOrDefault(item.Id),
                item.RuntimeSeconds,
                _startupPrograms.Contains(item.Path),
                _icons.Remember(item.Path)))
            .OrderByDescending(item => item.Registered)
            .ThenByDescending(item => item.CpuPercent)
            .ThenByDescending(item => item.WorkingSetBytes)
            .Take(80)
            .ToArray();
    }

    /// <summary>
    /// Results are reused for five seconds, and a null result is cached the same way, so a missing
    /// tool is not relaunched on every call.
    /// </summary>
    private GpuMetric? ReadGpuCached()
    {
        var now = Stopwatch.GetTimestamp();
        if (_lastGpuTimestamp != 0 && Stopwatch.GetElapsedTime(_lastGpuTimestamp, now) < TimeSpan.FromSeconds(5))
        {
            return _cachedGpu;
        }
        _lastGpuTimestamp = now;
        _cachedGpu = TryReadNvidiaGpu();
        return _cachedGpu;
    }

    /// <summary>
    /// Tries the default install path first and then the bare name, which is resolved through PATH.
    /// A launch that fails, times out after 900 ms (the process is killed), or prints fewer than
    /// five CSV fields moves on to the next candidate.
    /// </summary>
    private static GpuMetric? TryReadNvidiaGpu()
    {
        var candidates = new List<string>();
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"));
        candidates.Add("nvidia-smi.exe");
        foreach (var candidate in candidates)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = candidate,
                    Arguments = "--query-gpu=name,utilization.gpu,temperature.gpu,memory.used,memory.total --format=csv,noheader,nounits",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                if (process is null || !process.WaitForExit(900))
                {
                    process?.Kill(entireProcessTree: true);
                    continue;
                }
                var line = process.StandardOutput.ReadLine();
                var parts = line?.Split(',', StringSplitOptions.TrimEntries);
                if (parts is null || parts.Length < 5)
                {
                    continue;
                }
                // With nounits, memory comes in MiB and is converted to bytes: 2048 becomes
                // 2,147,483,648. Fields that cannot be parsed become 0.
                return new GpuMetric(
                    parts[0],
                    ParseDouble(parts[1]),
                    ParseDouble(parts[2]),
                    (long)(ParseDouble(parts[3]) * 1024 * 1024),
                    (long)(ParseDouble(parts[4]) * 1024 * 1024),
                    null,
                    null,
                    null,
                    null);
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Inside the thirty-second window the cached flag is returned. Otherwise the flag is true only
    /// when the current user's Run key has a non-empty string value named RigRoom; an exception
    /// leaves the previous flag as it was.
    /// </summary>
    private bool ReadStartsWithWindows()
    {
        if (DateTimeOffset.UtcNow - _startupCheckedAt < TimeSpan.FromSeconds(30))
        {
            return _startsWithWindows;
        }

        _startupCheckedAt = DateTimeOffset.UtcNow;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                writable: false);
            _startsWithWindows = key?.GetValue("RigRoom") is string value && !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
        }
        return _startsWithWindows;
    }

    /// <summary>
    /// Indexes are zero-based, while fallback names are one-based ("Display 1"). Any exception
    /// gives an empty list.
    /// </summary>
    private static IReadOnlyList<DisplayMetric> ReadDisplays()
    {
        try
        {
            return System.Windows.Forms.Screen.AllScreens.Select((screen, index) => new DisplayMetric(
                index,
                string.IsNullOrWhiteSpace(screen.DeviceName) ? $"Display {index + 1}" : screen.DeviceName,
                screen.Bounds.Width,
                screen.Bounds.Height,
                screen.Primary)).ToArray();
        }
        catch
        {
            return Array.Empty<DisplayMetric>();
        }
    }

    /// <summary>
    /// Reports whether the current Windows identity is in the Administrators role; on other
    /// platforms it is always false.
    /// </summary>
    private static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Invariant culture makes "45.5" parse the same on every locale; text that cannot be parsed
    /// gives 0.
    /// </summary>
    private static double ParseDouble(string value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// If GetSystemTimes fails, all three times are 0.
    /// </summary>
    private static (ulong Idle, ulong Kernel, ulong User) ReadCpuTimes()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
        {
            return (0, 0, 0);
        }
        return (idle.ToUInt64(), kernel.ToUInt64(), user.ToUInt64());
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(
        out FileTime idleTime,
        out FileTime kernelTime,
        out FileTime userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    /// <summary>
    /// Matches the Win32 FILETIME layout, with the low half first; ToUInt64 joins the halves into
    /// one count of 100-nanosecond units.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime
    {
        public uint Low;
        public uint High;
        public readonly ulong ToUInt64() => ((ulong)High << 32) | Low;
    }

    /// <summary>
    /// Field order and sizes must match the native MEMORYSTATUSEX structure, because it is passed
    /// by reference to GlobalMemoryStatusEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}
