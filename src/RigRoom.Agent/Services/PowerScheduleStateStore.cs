/*
 * Keeps the single pending power schedule in memory and persists it as power-schedule.json in the
 * state directory, loading it at construction. Reading Current drops and deletes a schedule whose
 * time has passed. Set validates its input and replaces the file through a temporary file. Clear
 * removes both the memory copy and the file.
 */
using System.Text.Json;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed partial class PowerScheduleStateStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private PowerScheduleMetric? _current;

    public PowerScheduleStateStore(AgentOptions options)
    {
        _path = Path.Combine(options.StateDirectory, "power-schedule.json");
        _current = Read();
    }

    public PowerScheduleMetric? Current
    {
        get
        {
            lock (_gate)
            {
                // A schedule due at or before now is discarded on read, so callers never see a
                // past execution time.
                if (_current is { ExecuteAt: var executeAt } && executeAt <= DateTimeOffset.UtcNow)
                {
                    _current = null;
                    DeleteFile();
                }
                return _current;
            }
        }
    }

    public void Set(string action, DateTimeOffset executeAt)
    {
        // " Restart " normalizes to "restart". Validation runs before the lock, so bad input
        // throws without touching state.
        var normalized = action.Trim().ToLowerInvariant();
        if (normalized is not ("shutdown" or "restart"))
            throw new ArgumentException("Power schedule action must be shutdown or restart.", nameof(action));
        if (executeAt <= DateTimeOffset.UtcNow)
            throw new ArgumentOutOfRangeException(nameof(executeAt), "Power schedule must be in the future.");
        lock (_gate)
        {
            var next = new PowerScheduleMetric(normalized, executeAt);
            var directory = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(directory);
            // The JSON is written to a .tmp file and then moved over the real path. _current
            // changes only after the move succeeds. The finally block removes a leftover temporary
            // file if the write or the move failed.
            var temporaryPath = _path + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(next));
                File.Move(temporaryPath, _path, overwrite: true);
                _current = next;
            }
            finally
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _current = null;
            DeleteFile();
        }
    }

    /// <summary>
    /// Delete failures are swallowed, so the in-memory state stays cleared even when the file
    /// remains.
    /// </summary>
    private void DeleteFile()
    {
        try
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
