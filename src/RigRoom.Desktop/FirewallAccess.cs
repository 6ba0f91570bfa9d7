/*
 * Checks and changes a Windows inbound firewall rule and Wake-on-LAN settings for wired adapters,
 * or, when RIGROOM_STATE_DIR is set, marker files in that directory instead. Status checks use
 * netsh exit codes and registry values and need no elevation. Changes that need administrator
 * rights run elevated. The firewall-only paths start netsh or PowerShell directly, while phone
 * power control relaunches this executable with --configure-phone-power, which
 * TryHandlePhonePowerCommand routes to ApplyPhonePowerConfiguration in the elevated process. Each
 * public change method re-reads the resulting state afterwards and reports success only if it
 * matches the request.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using Microsoft.Win32;
using RigRoom.Core;

namespace RigRoom.Desktop;

internal static class FirewallAccess
{
    /// <summary>
    /// Name shared by every rule this class adds, queries or deletes; the netsh calls find the
    /// rules only by this name.
    /// </summary>
    private const string RuleName = "RigRoom Companion Private LAN";
    private const string RigRoomRegistryPath = @"SOFTWARE\RigRoom";
    /// <summary>
    /// Minimum stored WakeConfigurationVersion that IsWakeOnLanConfigured accepts.
    /// ApplyPhonePowerConfiguration writes this same value, so a stored value below it, e.g. 7,
    /// reads as not configured.
    /// </summary>
    private const int WakeConfigurationVersion = 8;

    private static string? TestMarker(string fileName)
    {
        // A missing, empty or whitespace variable yields null, which sends every caller down the
        // real firewall and registry path; otherwise the marker path is the file name inside that
        // directory.
        string? configuredDirectory = Environment.GetEnvironmentVariable("RIGROOM_STATE_DIR");
        return string.IsNullOrWhiteSpace(configuredDirectory) ? null : Path.Combine(configuredDirectory, fileName);
    }

    private static string? PrivateLanTestMarker => TestMarker("private-lan-access.enabled");
    private static string? PhonePowerTestMarker => TestMarker("phone-power-control.enabled");

    public static bool IsConfigured()
    {
        if (PrivateLanTestMarker is string marker)
        {
            return File.Exists(marker);
        }

        try
        {
            // Exit code 0 from 'show rule' is taken as the sign that a rule with RuleName exists;
            // the output is redirected and never read.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "netsh.exe",
                Arguments = $"advfirewall firewall show rule name=\"{RuleName}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            if (process is null)
            {
                return false;
            }

            // Waits at most three seconds; if netsh is still running, HasExited is false and the
            // rule counts as absent.
            process.WaitForExit(3_000);
            return process.HasExited && process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsWakeOnLanConfigured()
    {
        if (PhonePowerTestMarker is string marker)
        {
            return File.Exists(marker);
        }

        try
        {
            using RegistryKey? rigRoomKey = Registry.LocalMachine.OpenSubKey(RigRoomRegistryPath, writable: false);
            // All three checks must pass: the enabled flag is exactly 1, the version is readable,
            // and the version is at least WakeConfigurationVersion. A missing RigRoom key makes
            // ReadRegistryNumber return null, which fails here.
            if (ReadRegistryNumber(rigRoomKey, "WakeConfigurationEnabled") is not 1 ||
                ReadRegistryNumber(rigRoomKey, "WakeConfigurationVersion") is not int version ||
                version < WakeConfigurationVersion)
            {
                return false;
            }

            using RegistryKey? powerKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                writable: false);
            // The value must be exactly 0, so a missing value or key also counts as not
            // configured.
            if (ReadRegistryNumber(powerKey, "HiberbootEnabled") is not 0)
            {
                return false;
            }

            // One wired adapter whose driver settings satisfy WakeOnLanAdapterPolicy is enough.
            return GetWiredAdapters().Any(adapter => IsAdapterWakeRegistryConfigured(adapter.Id));
        }
        catch
        {
            return false;
        }
    }

    public static async Task<bool> RequestPrivateLanAccessAsync()
    {
        if (PrivateLanTestMarker is string marker)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            await File.WriteAllTextAsync(marker, "enabled");
            return true;
        }

        try
        {
            // In this $$ raw string, single braces stay literal for PowerShell while {{RuleName}}
            // is interpolated; the script exits with netsh's own code when the add fails.
            var script = $$"""
                $ErrorActionPreference = 'Stop'
                netsh.exe advfirewall firewall add rule name='{{RuleName}}' dir=in action=allow protocol=TCP localport=42800-42820 remoteip=LocalSubnet profile=private enable=yes | Out-Null
                if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
                exit 0
                """;
            // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the quotes inside the script need no escaping on the command line.
            var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            // Verb runas requires UseShellExecute true, which rules out redirecting output; any
            // Win32Exception from the start is caught below.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            await process.WaitForExitAsync();
            // A zero exit code alone is not enough; IsConfigured queries netsh again, so the
            // result reflects whether the rule now exists.
            return process.ExitCode == 0 && IsConfigured();
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<bool> RemovePrivateLanAccessAsync()
    {
        if (PrivateLanTestMarker is string marker)
        {
            if (File.Exists(marker))
            {
                File.Delete(marker);
            }
            return true;
        }

        // When there is nothing to delete, this returns success without starting an elevated
        // process.
        if (!IsConfigured())
        {
            return true;
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "netsh.exe",
                Arguments = $"advfirewall firewall delete rule name=\"{RuleName}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            await process.WaitForExitAsync();
            // Success needs both a zero exit code and the rule no longer being found.
            return process.ExitCode == 0 && !IsConfigured();
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<bool> SetPhonePowerControlAsync(bool enabled, bool keepPrivateLanAccess)
    {
        // Marker mode mirrors ApplyPhonePowerConfiguration. The private LAN marker is written when
        // enabling or when keepPrivateLanAccess is set, and it is removed otherwise.
        if (PhonePowerTestMarker is { } marker)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            if (enabled)
            {
                await File.WriteAllTextAsync(marker, "enabled");
            }
            else if (File.Exists(marker))
            {
                File.Delete(marker);
            }
            if (PrivateLanTestMarker is { } privateLanMarker)
            {
                if (enabled || keepPrivateLanAccess)
                {
                    await File.WriteAllTextAsync(privateLanMarker, "enabled");
                }
                else if (File.Exists(privateLanMarker))
                {
                    File.Delete(privateLanMarker);
                }
            }

            // Example: enabled false with keepPrivateLanAccess true expects the wake marker to be
            // gone and the private LAN marker to be present.
            return IsWakeOnLanConfigured() == enabled
                && (enabled || keepPrivateLanAccess ? IsConfigured() : !IsConfigured());
        }

        try
        {
            // The elevated work runs in a second copy of this executable, so the path of the
            // running process is required.
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable))
            {
                return false;
            }

            // Example arguments: '--configure-phone-power off --keep-private-lan' for enabled
            // false and keepPrivateLanAccess true; TryHandlePhonePowerCommand parses them in the
            // child process.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = $"--configure-phone-power {(enabled ? "on" : "off")}" +
                    (keepPrivateLanAccess ? " --keep-private-lan" : string.Empty),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process is null)
            {
                return false;
            }

            await process.WaitForExitAsync();
            // The child's exit code is set by TryHandlePhonePowerCommand. The state is then
            // re-read here with the same expectations as the marker branch.
            return process.ExitCode == 0
                && IsWakeOnLanConfigured() == enabled
                && (enabled || keepPrivateLanAccess ? IsConfigured() : !IsConfigured());
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false only when args do not begin with --configure-phone-power followed by a state.
    /// A recognised command always returns true, with Environment.ExitCode set to 0 on success and
    /// 1 on any exception.
    /// </summary>
    public static bool TryHandlePhonePowerCommand(string[] args)
    {
        if (args.Length < 2 || !string.Equals(args[0], "--configure-phone-power", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // The state is case-insensitive: 'ON' enables, 'off' disables, and anything else, such
            // as 'yes', throws and ends as exit code 1.
            var enabled = string.Equals(args[1], "on", StringComparison.OrdinalIgnoreCase);
            if (!enabled && !string.Equals(args[1], "off", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid phone power state.");
            }

            // The flag is matched anywhere in args, ignoring case.
            var keepPrivateLanAccess = args.Any(item => string.Equals(item, "--keep-private-lan", StringComparison.OrdinalIgnoreCase));
            if (PhonePowerTestMarker is not null)
            {
                // In marker mode, the marker branch of SetPhonePowerControlAsync runs in this
                // process, so no further relaunch happens.
                Environment.ExitCode = SetPhonePowerControlAsync(enabled, keepPrivateLanAccess).GetAwaiter().GetResult() ? 0 : 1;
                return true;
            }

            ApplyPhonePowerConfiguration(enabled, keepPrivateLanAccess);
            Environment.ExitCode = 0;
        }
        catch
        {
            Environment.ExitCode = 1;
        }

        return true;
    }

    private static void ApplyPhonePowerConfiguration(bool enabled, bool keepPrivateLanAccess)
    {
        // Throws unless the process runs as an administrator; TryHandlePhonePowerCommand turns
        // that into exit code 1.
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException("Administrator access is required.");
        }

        if (enabled || keepPrivateLanAccess)
        {
            // The delete may fail when no rule exists, which allowFailure tolerates. Deleting
            // first keeps repeated runs from stacking extra rules with the same name.
            RunNetsh($"advfirewall firewall delete rule name=\"{RuleName}\"", allowFailure: true);
            RunNetsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport=42800-42820 remoteip=LocalSubnet profile=private enable=yes");
            if (enabled)
            {
                // The UDP rule shares RuleName, so the later delete-by-name calls target it
                // together with the TCP rule.
                RunNetsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=UDP localport=7,9 remoteip=LocalSubnet profile=private enable=yes");
            }
        }
        else
        {
            RunNetsh($"advfirewall firewall delete rule name=\"{RuleName}\"", allowFailure: true);
        }

        // HiberbootEnabled is set to 0 only when enabling; disabling leaves it unchanged.
        if (enabled)
        {
            using var powerKey = Registry.LocalMachine.CreateSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                writable: true);
            powerKey?.SetValue("HiberbootEnabled", 0, RegistryValueKind.DWord);
        }

        var adapters = GetWiredAdapters();
        var configured = 0;
        // An adapter counts only when both its driver registry settings and powercfg accepted the
        // change. A failure on one adapter does not stop the others.
        foreach (var adapter in adapters)
        {
            var registryChanged = SetAdapterWakeRegistry(adapter.Id, enabled);
            var powerChanged = RunPowerCfg(enabled ? "/deviceenablewake" : "/devicedisablewake", adapter.Description);
            if (registryChanged && powerChanged)
            {
                configured++;
            }
        }

        // Throwing here skips the RigRoom flags below, so IsWakeOnLanConfigured keeps reporting
        // false; disabling never throws for zero adapters.
        if (enabled && configured == 0)
        {
            throw new InvalidOperationException("No wired network adapter accepted the Wake-on-LAN setting.");
        }

        // These flags are written last, so they change only when a run gets this far; the version
        // is written both when enabling and when disabling.
        using var rigRoomKey = Registry.LocalMachine.CreateSubKey(RigRoomRegistryPath, writable: true);
        rigRoomKey?.SetValue("WakeConfigurationEnabled", enabled ? 1 : 0, RegistryValueKind.DWord);
        rigRoomKey?.SetValue("WakeConfigurationVersion", WakeConfigurationVersion, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Finds the network-class subkey whose NetCfgInstanceId matches the NetworkInterface Id,
    /// ignoring case, and writes the values that WakeOnLanAdapterPolicy asks for. Returns false
    /// when no subkey matches or the policy yields nothing to write.
    /// </summary>
    private static bool SetAdapterWakeRegistry(string networkId, bool enabled)
    {
        using var classKey = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}",
            writable: false);
        if (classKey is null)
        {
            return false;
        }

        foreach (var subKeyName in classKey.GetSubKeyNames())
        {
            using var adapterKey = classKey.OpenSubKey(subKeyName, writable: true);
            var adapterInstanceId = adapterKey?.GetValue("NetCfgInstanceId")?.ToString();
            if (adapterKey is null || !string.Equals(adapterInstanceId, networkId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var supportedSettings = ReadSupportedAdapterSettings(adapterKey);
            var values = WakeOnLanAdapterPolicy.BuildDesiredValues(
                supportedSettings,
                adapterKey.GetValue("ProviderName")?.ToString(),
                adapterKey.GetValue("DriverDesc")?.ToString(),
                enabled);
            if (values.Count == 0)
            {
                return false;
            }

            foreach (var (name, value) in values)
            {
                SetAdapterRegistryNumber(adapterKey, name, value);
            }

            return true;
        }

        return false;
    }

    private static NetworkInterface[] GetWiredAdapters()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet or
                NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or
                NetworkInterfaceType.GigabitEthernet)
            .Where(adapter =>
            {
                // Keeps only adapters with a six-byte physical address that has at least one
                // nonzero byte.
                var bytes = adapter.GetPhysicalAddress().GetAddressBytes();
                return bytes is { Length: 6 } && bytes.Any(value => value != 0);
            })
            .ToArray();
    }

    private static bool IsAdapterWakeRegistryConfigured(string networkId)
    {
        using var classKey = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}",
            writable: false);
        if (classKey is null)
        {
            return false;
        }

        foreach (var subKeyName in classKey.GetSubKeyNames())
        {
            using var adapterKey = classKey.OpenSubKey(subKeyName, writable: false);
            var adapterInstanceId = adapterKey?.GetValue("NetCfgInstanceId")?.ToString();
            if (adapterKey is null || !string.Equals(adapterInstanceId, networkId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Maps every supported setting to its current number; absent or non-numeric values map
            // to null, leaving the policy to judge them.
            var values = ReadSupportedAdapterSettings(adapterKey).ToDictionary(
                setting => setting,
                setting => ReadRegistryNumber(adapterKey, setting),
                StringComparer.OrdinalIgnoreCase);
            return WakeOnLanAdapterPolicy.IsConfigured(
                values,
                adapterKey.GetValue("ProviderName")?.ToString(),
                adapterKey.GetValue("DriverDesc")?.ToString());
        }

        return false;
    }

    /// <summary>
    /// Union of the values already stored on the adapter key and the settings the driver lists
    /// under Ndi\Params, compared without case. A setting the driver offers but has not stored
    /// still counts as supported.
    /// </summary>
    private static IReadOnlyCollection<string> ReadSupportedAdapterSettings(RegistryKey key)
    {
        var settings = new HashSet<string>(key.GetValueNames(), StringComparer.OrdinalIgnoreCase);
        using var paramsKey = key.OpenSubKey(@"Ndi\Params", writable: false);
        if (paramsKey is not null)
        {
            settings.UnionWith(paramsKey.GetSubKeyNames());
        }
        return settings;
    }

    /// <summary>
    /// Accepts DWORD values, QWORD values within int range, and numeric strings. For example, the
    /// string "1" gives 1, a QWORD of 5000000000 gives null, and a missing key or value gives null.
    /// </summary>
    private static int? ReadRegistryNumber(RegistryKey? key, string name)
    {
        return key?.GetValue(name) switch
        {
            int value => value,
            long value when value is >= int.MinValue and <= int.MaxValue => (int)value,
            string value when int.TryParse(value, out var parsed) => parsed,
            _ => null
        };
    }

    private static void SetAdapterRegistryNumber(RegistryKey key, string name, int value)
    {
        RegistryValueKind kind;
        try
        {
            // GetValueKind throws IOException when the value does not exist yet.
            kind = key.GetValueKind(name);
        }
        catch (IOException)
        {
            // For a new value, the kind of the driver's default under Ndi\Params\name decides,
            // falling back to DWORD.
            using var paramsKey = key.OpenSubKey($@"Ndi\Params\{name}", writable: false);
            try
            {
                kind = paramsKey?.GetValueKind("default") ?? RegistryValueKind.DWord;
            }
            catch (IOException)
            {
                kind = RegistryValueKind.DWord;
            }
        }

        // Keeps the existing type: string kinds get decimal text (1 becomes "1"), QWORD gets a
        // widened long, and every other kind is written as DWORD.
        if (kind is RegistryValueKind.String or RegistryValueKind.ExpandString)
        {
            key.SetValue(name, value.ToString(), kind);
        }
        else if (kind == RegistryValueKind.QWord)
        {
            key.SetValue(name, (long)value, kind);
        }
        else
        {
            key.SetValue(name, value, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Passes the quoted adapter description as the device name. Success needs powercfg to finish
    /// within five seconds with exit code 0, and ExitCode is read only after the process has
    /// exited.
    /// </summary>
    private static bool RunPowerCfg(string operation, string device)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "powercfg.exe",
            Arguments = $"{operation} \"{device}\"",
            CreateNoWindow = true,
            UseShellExecute = false
        };
        using var process = Process.Start(startInfo);
        return process is not null && process.WaitForExit(5_000) && process.ExitCode == 0;
    }

    private static void RunNetsh(string arguments, bool allowFailure = false)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "netsh.exe",
            Arguments = arguments,
            CreateNoWindow = true,
            UseShellExecute = false
        };
        using var process = Process.Start(startInfo);
        // allowFailure ignores only a nonzero exit code; a failed start or a run longer than five
        // seconds still throws.
        if (process is null || !process.WaitForExit(5_000) || (!allowFailure && process.ExitCode != 0))
        {
            throw new InvalidOperationException("Could not update the RigRoom firewall rule.");
        }
    }
}
