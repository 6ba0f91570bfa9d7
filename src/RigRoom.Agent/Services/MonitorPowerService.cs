using System.Runtime.InteropServices;
using RigRoom.Agent.Interop;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class MonitorPowerService
{
    private readonly object _gate = new();

    public CommandResult SetPower(int? display, string? state)
    {
        var normalized = state?.Trim().ToLowerInvariant();
        if (normalized is not ("on" or "off"))
            return new CommandResult(false, "모니터 전원 값은 on 또는 off여야 합니다.");
        if (display is < 0)
            return new CommandResult(false, "디스플레이 번호가 올바르지 않습니다.");
        if (!OperatingSystem.IsWindows())
            return new CommandResult(false, "모니터 전원 제어는 Windows에서만 사용할 수 있습니다.", Code: "windows-only");
        var on = normalized == "on";
        lock (_gate)
        {
            return display is { } index ? SetOne(index, on) : SetAll(on);
        }
    }

    private static CommandResult SetAll(bool on)
    {
        if (on && !UserNativeMethods.Send([UserNativeMethods.MouseNudge()]))
            return new CommandResult(false, "Windows가 모니터 깨우기 입력을 거부했습니다.", Code: $"win32-{Marshal.GetLastWin32Error()}");
        var posted = UserNativeMethods.PostMessage(
            UserNativeMethods.BroadcastWindow,
            UserNativeMethods.WindowMessageSystemCommand,
            (IntPtr)UserNativeMethods.SystemCommandMonitorPower,
            (IntPtr)(on ? -1 : 2));
        if (!posted)
            return new CommandResult(false, "Windows가 모니터 전원 명령을 거부했습니다.", Code: $"win32-{Marshal.GetLastWin32Error()}");
        return new CommandResult(true, on ? "모든 모니터를 켰습니다." : "모든 모니터를 껐습니다.");
    }

    private static CommandResult SetOne(int index, bool on)
    {
        var monitors = MonitorNativeMethods.ListMonitors();
        if (index >= monitors.Count)
            return new CommandResult(false, $"디스플레이 {index}번을 찾을 수 없습니다. (0-{monitors.Count - 1})");
        if (!MonitorNativeMethods.GetNumberOfPhysicalMonitorsFromHMONITOR(monitors[index], out var count) || count == 0)
            return new CommandResult(false, "이 디스플레이의 물리 모니터를 찾지 못했습니다.");
        var physical = new MonitorNativeMethods.PhysicalMonitor[count];
        if (!MonitorNativeMethods.GetPhysicalMonitorsFromHMONITOR(monitors[index], count, physical))
            return new CommandResult(false, "이 디스플레이의 물리 모니터를 열지 못했습니다.");
        try
        {
            var changed = physical.Count(monitor => MonitorNativeMethods.SetVCPFeature(
                monitor.Handle,
                MonitorNativeMethods.VcpPowerMode,
                on ? MonitorNativeMethods.VcpPowerOn : MonitorNativeMethods.VcpPowerOff));
            return changed > 0
                ? new CommandResult(true, on ? $"디스플레이 {index}번을 켰습니다." : $"디스플레이 {index}번을 껐습니다.")
                : new CommandResult(false, "이 모니터는 DDC/CI 전원 제어를 지원하지 않습니다. 모니터 메뉴에서 DDC/CI를 켜 주세요.", Code: "ddc-ci-unsupported");
        }
        finally
        {
            MonitorNativeMethods.DestroyPhysicalMonitors(count, physical);
        }
    }
}
