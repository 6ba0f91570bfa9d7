/*
 * Holds the agent's user-adjustable feature switches and file transfer folder, and saves them as
 * JSON in the state directory. The constructor loads the saved state once. Getters read it under a
 * lock, and every setter goes through Update, which writes the file before swapping the in-memory
 * state. Administrator options gate remote power and supply the transfer folder when none is
 * stored.
 */
using System.Text.Json;

namespace RigRoom.Agent.Services;

public sealed class AgentFeatureSettings
{
    private readonly AgentOptions _options;
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// This record is only ever replaced as a whole, so a reader holding the lock always sees one
    /// consistent set of values.
    /// </summary>
    private FeatureState _state;

    public AgentFeatureSettings(AgentOptions options)
    {
        _options = options;
        _path = Path.Combine(options.StateDirectory, "feature-settings.json");
        _state = Read();
    }

    public bool RemotePowerEnabled
    {
        // True only when policy allows it and the user has left it on, so a stored true cannot get
        // past a disabled policy.
        get { lock (_gate) return _options.PowerCommandsEnabled && _state.RemotePowerEnabled; }
    }

    public bool StartsWithWindows
    {
        get { lock (_gate) return _state.StartsWithWindows; }
    }

    public bool PhoneConnectionsEnabled
    {
        get { lock (_gate) return _state.PhoneConnectionsEnabled; }
    }

    public string FileTransferDirectory
    {
        // A blank stored path, including the default null, falls back to the configured directory.
        get { lock (_gate) return string.IsNullOrWhiteSpace(_state.FileTransferDirectory)
        ? _options.FileTransferDirectory
        : _state.FileTransferDirectory; }
    }

    public void SetRemotePower(bool enabled)
    {
        // Turning the feature off is always allowed, so a user can still clear it while policy
        // already blocks it.
        if (enabled && !_options.PowerCommandsEnabled)
        {
            throw new InvalidOperationException("이 PC의 원격 전원 기능이 관리자 정책에 의해 차단되어 있습니다.");
        }
        Update(current => current with { RemotePowerEnabled = enabled });
    }

    public void SetStartsWithWindows(bool enabled) => Update(current => current with { StartsWithWindows = enabled });
    public void SetPhoneConnections(bool enabled) => Update(current => current with { PhoneConnectionsEnabled = enabled });

    public void SetFileTransferDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("저장 폴더를 선택해 주세요.", nameof(directory));
        // The path is trimmed, made absolute and created before saving, so a failure here throws
        // without touching the stored state.
        var fullPath = Path.GetFullPath(directory.Trim());
        Directory.CreateDirectory(fullPath);
        Update(current => current with { FileTransferDirectory = fullPath });
    }

    private void Update(Func<FeatureState, FeatureState> change)
    {
        lock (_gate)
        {
            var next = change(_state);
            Directory.CreateDirectory(_options.StateDirectory);
            var temporary = _path + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(next));
                // The finished temporary file replaces the saved one in a single move, and _state
                // changes only after that succeeds. A failed write leaves both the file and memory
                // on their old values, and the exception propagates to the caller.
                File.Move(temporary, _path, overwrite: true);
                _state = next;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    private FeatureState Read()
    {
        try
        {
            // A missing, unreadable or malformed file, or one holding JSON null, yields the
            // defaults instead of failing construction.
            if (!File.Exists(_path)) return new FeatureState();
            return JsonSerializer.Deserialize<FeatureState>(File.ReadAllText(_path)) ?? new FeatureState();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new FeatureState(); }
    }

    /// <summary>
    /// The defaults turn every feature on and leave the transfer folder to the configured value.
    /// </summary>
    private sealed record FeatureState(
        bool RemotePowerEnabled = true,
        bool StartsWithWindows = true,
        bool PhoneConnectionsEnabled = true,
        string? FileTransferDirectory = null);
}
