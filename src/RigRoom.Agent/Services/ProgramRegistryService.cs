using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

// Programs, files and folders the phone may open: programs.json in the state folder, re-read when it changes.
public sealed class ProgramRegistryService
{
    public const string FileName = "programs.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly ProgramIconService _icons;
    private readonly object _gate = new();
    private IReadOnlyList<RegisteredProgram> _programs = [];
    private (DateTime WrittenAt, long Length) _version = (DateTime.MinValue, -1);

    public ProgramRegistryService(AgentOptions options, ProgramIconService icons)
    {
        _path = Path.Combine(options.StateDirectory, FileName);
        _icons = icons;
    }

    private IReadOnlyList<RegisteredProgram> Programs
    {
        get
        {
            lock (_gate)
            {
                var file = new FileInfo(_path);
                var version = file.Exists ? (file.LastWriteTimeUtc, file.Length) : (DateTime.MinValue, -1L);
                if (version != _version)
                {
                    _programs = Read(file.Exists);
                    _version = version;
                }
                return _programs;
            }
        }
    }

    public IReadOnlyList<RegisteredProgramMetric> Snapshot()
    {
        var programs = Programs;
        if (programs.Count == 0) return [];
        var running = programs.Any(program => Kind(program.Path) == "application") ? ReadProcesses() : [];
        return programs.Select(program =>
        {
            var kind = Kind(program.Path);
            var ids = kind == "application"
                ? running.Where(process => ProcessTerminationPolicy.IsSameExecutable(process.Path, program.Path))
                    .Select(process => process.Id).ToArray()
                : [];
            var state = ids.Length > 0 ? "running" : Exists(program.Path) ? "stopped" : "missing";
            return new RegisteredProgramMetric(program.Id, program.Name, program.Path, ids.Length > 0, ids, state,
                _icons.Remember(program.Path), Kind: kind);
        }).ToArray();
    }

    public bool IsRegisteredPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Programs.Any(program => ProcessTerminationPolicy.IsSameExecutable(program.Path, path));

    public CommandResult Launch(string? id)
    {
        var program = Programs.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        if (program is null) return new CommandResult(false, "등록된 프로그램을 찾을 수 없습니다.");
        if (!Exists(program.Path)) return new CommandResult(false, $"{program.Name} 파일을 찾을 수 없습니다.");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(program.Path)
            {
                UseShellExecute = true,
                WorkingDirectory = Directory.Exists(program.Path) ? program.Path : Path.GetDirectoryName(program.Path) ?? string.Empty
            });
            return new CommandResult(true, $"{program.Name}을(를) 열었습니다.");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            return new CommandResult(false, $"{program.Name}을(를) 열지 못했습니다: {exception.Message}");
        }
    }

    private IReadOnlyList<RegisteredProgram> Read(bool exists)
    {
        if (!exists) return [];
        try
        {
            return (JsonSerializer.Deserialize<List<RegisteredProgram>>(File.ReadAllText(_path), JsonOptions) ?? [])
                .Where(program => !string.IsNullOrWhiteSpace(program?.Id) && !string.IsNullOrWhiteSpace(program.Path))
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return _programs;
        }
    }

    private static string Kind(string path) =>
        Directory.Exists(path) ? "folder"
        : string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) || IsUnixExecutable(path) ? "application"
        : "file";

    private static bool IsUnixExecutable(string path) =>
        !OperatingSystem.IsWindows() && File.Exists(path) &&
        (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static List<(int Id, string? Path)> ReadProcesses()
    {
        var result = new List<(int Id, string? Path)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try { result.Add((process.Id, process.MainModule?.FileName)); }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        return result;
    }
}
