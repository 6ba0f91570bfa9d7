/*
 * Schedules or cancels a Windows shutdown or restart by passing shutdown.exe arguments to a runner
 * delegate. When Windows accepts the command, it records or clears the pending schedule in
 * PowerScheduleStateStore. One lock serializes calls, so each command and its store update happen
 * together. Exit codes and selected runner exceptions become failed CommandResult values instead
 * of propagating.
 */
using System.ComponentModel;
using System.Diagnostics;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class PowerScheduleService(
    PowerScheduleStateStore state,
    Func<string, int> run)
{
    /// <summary>
    /// Uses the real shutdown.exe runner. The primary constructor accepts any delegate that takes
    /// the argument string and returns an exit code.
    /// </summary>
    public PowerScheduleService(PowerScheduleStateStore state) : this(state, RunWindowsShutdown) { }

    private readonly object _gate = new();
    public CommandResult Schedule(bool restart, int seconds)
    {
        lock (_gate)
        {
            var action = restart ? "restart" : "shutdown";
            // A zero delay becomes 2 seconds, the same substitution BuildArguments makes, so the
            // stored execute time matches the /t value.
            var delay = seconds == 0 ? 2 : seconds;
            var message = restart ? $"{delay}초 후 PC를 다시 시작합니다." : $"{delay}초 후 PC를 종료합니다.";
            var result = Run(BuildArguments(restart, seconds), message);
            // The schedule is stored only after Windows accepts it, so a failed command leaves the
            // previous state unchanged.
            if (result.Accepted) state.Set(action, DateTimeOffset.UtcNow.AddSeconds(delay));
            return result;
        }
    }

    public CommandResult Cancel()
    {
        lock (_gate)
        {
            // Cancel passes allowMissing, so exit code 1116 also counts as success and clears the
            // stored state.
            var result = Run("/a", "예약된 종료 또는 재시작을 취소했습니다.", allowMissing: true);
            if (result.Accepted) state.Clear();
            return result;
        }
    }

    /// <summary>
    /// For restart true and seconds 0 this yields: /r /f /t 2 /c "RigRoom remote command".
    /// </summary>
    public static string BuildArguments(bool restart, int seconds) =>
        $"{(restart ? "/r" : "/s")} /f /t {(seconds == 0 ? 2 : seconds)} /c \"RigRoom remote command\"";

    private CommandResult Run(string arguments, string message, bool allowMissing = false)
    {
        try
        {
            var exitCode = run(arguments);
            if (exitCode == 0 || (allowMissing && exitCode == 1116))
                return new CommandResult(true, message);
            // Exit code 5 gets the message asking to run with administrator rights. Any other code
            // is reported with its number, e.g. Code "windows-power-5".
            var error = exitCode == 5
                ? "Windows가 전원 제어 권한을 거부했습니다. PC 프로그램을 관리자 권한으로 실행해 주세요."
                : $"Windows 전원 명령이 실패했습니다. (오류 {exitCode})";
            return new CommandResult(false, error, Code: $"windows-power-{exitCode}");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or TimeoutException)
        {
            return new CommandResult(false, "Windows 전원 명령을 완료하지 못했습니다.", Code: exception.GetType().Name);
        }
    }

    private static int RunWindowsShutdown(string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
            Arguments = arguments,
            CreateNoWindow = true,
            UseShellExecute = false
        };
        using var process = Process.Start(startInfo);
        // Waits up to 3 seconds. A process that fails to start or does not exit in time is
        // reported as TimeoutException, which Run turns into a failed result.
        if (process is null || !process.WaitForExit(3000)) throw new TimeoutException();
        return process.ExitCode;
    }
}
