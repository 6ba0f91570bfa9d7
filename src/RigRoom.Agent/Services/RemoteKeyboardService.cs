using System.Globalization;
using System.Runtime.InteropServices;
using RigRoom.Agent.Interop;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class RemoteKeyboardService
{
    private const int MaxEvents = 256;
    private const int MaxTextLength = 4096;

    private static readonly Dictionary<string, ushort> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Escape"] = 0x1B, ["Esc"] = 0x1B,
        ["Space"] = 0x20, ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["End"] = 0x23, ["Home"] = 0x24,
        ["ArrowLeft"] = 0x25, ["Left"] = 0x25, ["ArrowUp"] = 0x26, ["Up"] = 0x26,
        ["ArrowRight"] = 0x27, ["Right"] = 0x27, ["ArrowDown"] = 0x28, ["Down"] = 0x28,
        ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["Win"] = 0x5B, ["Meta"] = 0x5B,
        ["Shift"] = 0x10, ["Ctrl"] = 0x11, ["Control"] = 0x11, ["Alt"] = 0x12,
        ["HangulMode"] = 0x15, ["Hangul"] = 0x15, ["HanjaMode"] = 0x19, ["Hanja"] = 0x19,
        ["F1"] = 0x70, ["F2"] = 0x71, ["F3"] = 0x72, ["F4"] = 0x73, ["F5"] = 0x74, ["F6"] = 0x75,
        ["F7"] = 0x76, ["F8"] = 0x77, ["F9"] = 0x78, ["F10"] = 0x79, ["F11"] = 0x7A, ["F12"] = 0x7B
    };

    private readonly object _gate = new();
    private readonly Dictionary<(string Owner, string Session), long> _lastSequences = [];

    public RemoteKeyboardResult Send(string owner, RemoteKeyboardBatch batch)
    {
        var sessionId = batch.SessionId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 80 || batch.Events is null)
            return new RemoteKeyboardResult(sessionId, batch.Sequence, false, "키보드 입력 형식이 올바르지 않습니다.");
        if (batch.Events.Count > MaxEvents || batch.Events.Sum(item => item.Text?.Length ?? 0) > MaxTextLength)
            return new RemoteKeyboardResult(sessionId, batch.Sequence, false, "한 번에 보낼 수 있는 키보드 입력이 너무 많습니다.");
        List<UserNativeMethods.Input> inputs;
        try
        {
            inputs = batch.Events.SelectMany(BuildInputs).ToList();
        }
        catch (ArgumentException exception)
        {
            return new RemoteKeyboardResult(sessionId, batch.Sequence, false, exception.Message);
        }
        lock (_gate)
        {
            var key = (owner, sessionId);
            if (_lastSequences.TryGetValue(key, out var last) && batch.Sequence <= last)
                return new RemoteKeyboardResult(sessionId, batch.Sequence, false, "이미 처리했거나 순서가 지난 키보드 입력입니다.");
            _lastSequences[key] = batch.Sequence;
            if (!OperatingSystem.IsWindows())
                return new RemoteKeyboardResult(sessionId, batch.Sequence, false, "원격 키보드는 Windows에서만 사용할 수 있습니다.");
            if (!UserNativeMethods.Send(inputs))
                return new RemoteKeyboardResult(sessionId, batch.Sequence, false,
                    $"Windows가 키보드 입력을 거부했습니다. (오류 {Marshal.GetLastWin32Error()})", ReadInputLanguage());
            return new RemoteKeyboardResult(sessionId, batch.Sequence, true, "키보드 입력을 보냈습니다.", ReadInputLanguage());
        }
    }

    private static IEnumerable<UserNativeMethods.Input> BuildInputs(RemoteKeyboardEvent item)
    {
        switch (item.Type?.Trim().ToLowerInvariant())
        {
            case "text":
                foreach (var character in item.Text ?? string.Empty)
                {
                    if (character is '\r' or '\n')
                    {
                        yield return UserNativeMethods.Key(0x0D, false);
                        yield return UserNativeMethods.Key(0x0D, true);
                        continue;
                    }
                    yield return UserNativeMethods.Unicode(character, false);
                    yield return UserNativeMethods.Unicode(character, true);
                }
                break;
            case "key":
                var parts = (item.Key ?? string.Empty).Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) throw new ArgumentException("키 이름이 없습니다.");
                var keys = parts.Select(ReadKey).ToArray();
                foreach (var key in keys) yield return UserNativeMethods.Key(key, false);
                foreach (var key in keys.Reverse()) yield return UserNativeMethods.Key(key, true);
                break;
            default:
                throw new ArgumentException($"지원하지 않는 키보드 입력 종류입니다: {item.Type}");
        }
    }

    private static ushort ReadKey(string name)
    {
        if (NamedKeys.TryGetValue(name, out var key)) return key;
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
        throw new ArgumentException($"지원하지 않는 키입니다: {name}");
    }

    private static string? ReadInputLanguage()
    {
        var thread = UserNativeMethods.GetWindowThreadProcessId(UserNativeMethods.GetForegroundWindow(), out _);
        var layout = UserNativeMethods.GetKeyboardLayout(thread).ToInt64() & 0xFFFF;
        try
        {
            return layout == 0 ? null : CultureInfo.GetCultureInfo((int)layout).Name;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
