using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RigRoom.Agent.Services;

// Whether an executable starts with Windows: the Run keys of HKCU/HKLM and the Startup folders.
public sealed class StartupProgramInspector
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly object _gate = new();
    private IReadOnlyList<string> _paths = [];
    private DateTimeOffset _readAt = DateTimeOffset.MinValue;

    public bool Contains(string? path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path)) return false;
        IReadOnlyList<string> paths;
        lock (_gate)
        {
            if (DateTimeOffset.UtcNow - _readAt >= TimeSpan.FromMinutes(1))
            {
                _paths = ReadStartupPaths();
                _readAt = DateTimeOffset.UtcNow;
            }
            paths = _paths;
        }
        return paths.Any(item => ProcessTerminationPolicy.IsSameExecutable(item, path));
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> ReadStartupPaths()
    {
        var paths = new List<string>();
        foreach (var (root, name) in new[]
                 {
                     (Registry.CurrentUser, RunKey),
                     (Registry.LocalMachine, RunKey),
                     (Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run")
                 })
        {
            try
            {
                using var key = root.OpenSubKey(name, writable: false);
                if (key is null) continue;
                foreach (var valueName in key.GetValueNames())
                {
                    if (key.GetValue(valueName) is string command && ExecutableOf(command) is { } executable)
                        paths.Add(executable);
                }
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }

        foreach (var folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
        {
            try
            {
                var directory = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) continue;
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    var target = string.Equals(Path.GetExtension(file), ".lnk", StringComparison.OrdinalIgnoreCase)
                        ? ShortcutTarget(file)
                        : file;
                    if (!string.IsNullOrWhiteSpace(target)) paths.Add(target);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return paths;
    }

    // "C:\Program Files\App\app.exe" --tray  or  C:\App\app.exe /min  ->  the executable path.
    internal static string? ExecutableOf(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command).Trim();
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            return end > 1 ? text[1..end] : null;
        }
        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? text[..(exe + 4)] : text.Split(' ', 2)[0];
    }

    [SupportedOSPlatform("windows")]
    private static string? ShortcutTarget(string shortcut)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            return (string?)shell.CreateShortcut(shortcut).TargetPath;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidCastException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return null;
        }
    }
}
