using System.ComponentModel;
using System.Diagnostics;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class CommandService
{
    private readonly AgentFeatureSettings _settings;
    private readonly PowerScheduleService _power;
    private readonly WakeRelayService _wake;
    private readonly WakeProbeService _wakeProbe;
    private readonly TelemetryWorker _telemetry;
    private readonly ProgramRegistryService _programs;
    private readonly AudioService _audio;
    private readonly MediaService _media;
    private readonly ScreenshotService _screenshots;
    private readonly MonitorPowerService _monitors;
    private readonly RemoteLogonService _logon;

    public CommandService(
        AgentFeatureSettings settings,
        PowerScheduleService power,
        WakeRelayService wake,
        WakeProbeService wakeProbe,
        TelemetryWorker telemetry,
        ProgramRegistryService programs,
        AudioService audio,
        MediaService media,
        ScreenshotService screenshots,
        MonitorPowerService monitors,
        RemoteLogonService logon)
    {
        _settings = settings;
        _power = power;
        _wake = wake;
        _wakeProbe = wakeProbe;
        _telemetry = telemetry;
        _programs = programs;
        _audio = audio;
        _media = media;
        _screenshots = screenshots;
        _monitors = monitors;
        _logon = logon;
    }

    public CommandResult Execute(CommandRequest request)
    {
        var result = (request.Command ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "shutdown" => SchedulePower(restart: false, request.Value),
            "restart" => SchedulePower(restart: true, request.Value),
            "power-cancel" => _power.Cancel(),
            "wake" => _wake.Wake(request.Argument),
            "wake-probe-start" => _wakeProbe.Begin(request.Argument),
            "wake-probe-status" => _wakeProbe.Status(request.Argument),
            "kill-process" => KillProcess(request.Value),
            "launch-program" => _programs.Launch(request.Argument),
            "volume" => _audio.SetVolume(request.Value),
            "mute" => _audio.SetMute(request.Value),
            "media" => _media.Control(request.Argument),
            "screenshot" => _screenshots.Capture(request.Value),
            "monitor-power" => _monitors.SetPower(request.Value, request.Argument),
            "windows-login" => _logon.SignIn(request.Argument),
            _ => new CommandResult(false, $"지원하지 않는 명령입니다: {request.Command}", Code: "unknown-command")
        };
        return result with
        {
            CommandId = request.RequestId,
            Status = result.Accepted ? "completed" : "rejected",
            CompletedAt = DateTimeOffset.UtcNow
        };
    }

    private CommandResult SchedulePower(bool restart, int? seconds)
    {
        if (!_settings.RemotePowerEnabled)
            return new CommandResult(false, "이 PC에서 원격 전원 제어가 꺼져 있습니다.", Code: "remote-power-disabled");
        return _power.Schedule(restart, seconds ?? 0);
    }

    private CommandResult KillProcess(int? processId)
    {
        if (processId is not { } id)
            return new CommandResult(false, "종료할 프로세스 번호가 없습니다.");
        Process target;
        try
        {
            target = Process.GetProcessById(id);
        }
        catch (ArgumentException)
        {
            return new CommandResult(false, "이미 종료되었거나 찾을 수 없는 프로세스입니다.");
        }
        using (target)
        using (var current = Process.GetCurrentProcess())
        {
            try
            {
                var visible = (_telemetry.Current ?? _telemetry.CollectNow()).Processes;
                if (!ProcessTerminationPolicy.CanTerminate(id, target.ProcessName, target.SessionId,
                        current.Id, current.SessionId, visible))
                    return new CommandResult(false, $"{target.ProcessName}({id})은(는) 원격으로 종료할 수 없는 프로세스입니다.", Code: "protected-process");
                var name = target.ProcessName;
                target.Kill();
                target.WaitForExit(3000);
                return new CommandResult(true, $"{name}({id})을(를) 종료했습니다.");
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                return new CommandResult(false, "프로세스를 종료하지 못했습니다.", Code: exception.GetType().Name);
            }
        }
    }
}
