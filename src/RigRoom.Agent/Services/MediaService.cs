using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using RigRoom.Agent.Interop;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class MediaService
{
    private static readonly Dictionary<string, (ushort VirtualKey, string Message)> Actions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["play-pause"] = (0xB3, "재생/일시정지 키를 보냈습니다."),
        ["next"] = (0xB0, "다음 곡 키를 보냈습니다."),
        ["previous"] = (0xB1, "이전 곡 키를 보냈습니다."),
        ["stop"] = (0xB2, "정지 키를 보냈습니다.")
    };

    public MediaMetric Read()
    {
        if (!OperatingSystem.IsWindows()) return new MediaMetric(false);
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessions = device.AudioSessionManager.Sessions;
            for (var index = 0; index < sessions.Count; index++)
            {
                var session = sessions[index];
                if (session.IsSystemSoundsSession || session.State != AudioSessionState.AudioSessionStateActive) continue;
                var (name, title) = ReadProcess((int)session.GetProcessID);
                return new MediaMetric(true, title, null, name, "playing");
            }
            return new MediaMetric(true);
        }
        catch (COMException)
        {
            return new MediaMetric(true);
        }
    }

    public CommandResult Control(string? action)
    {
        if (string.IsNullOrWhiteSpace(action) || !Actions.TryGetValue(action.Trim(), out var target))
            return new CommandResult(false, "지원하지 않는 미디어 동작입니다. (play-pause, next, previous, stop)");
        if (!OperatingSystem.IsWindows())
            return new CommandResult(false, "미디어 제어는 Windows에서만 사용할 수 있습니다.", Code: "windows-only");
        var sent = UserNativeMethods.Send([
            UserNativeMethods.Key(target.VirtualKey, false),
            UserNativeMethods.Key(target.VirtualKey, true)
        ]);
        return sent
            ? new CommandResult(true, target.Message)
            : new CommandResult(false, "Windows가 미디어 키 입력을 거부했습니다.", Code: $"win32-{Marshal.GetLastWin32Error()}");
    }

    private static (string? Name, string? Title) ReadProcess(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return (process.ProcessName, string.IsNullOrWhiteSpace(process.MainWindowTitle) ? null : process.MainWindowTitle);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return (null, null);
        }
    }
}
