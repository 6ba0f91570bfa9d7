using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class AudioService
{
    private readonly MediaService _media;
    private readonly object _gate = new();

    public AudioService(MediaService media)
    {
        _media = media;
    }

    public AudioMetric Read()
    {
        var media = _media.Read();
        if (!OperatingSystem.IsWindows()) return new AudioMetric(0, false, false, Media: media);
        lock (_gate)
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var outputs = ReadDevices(enumerator, DataFlow.Render);
                var inputs = ReadDevices(enumerator, DataFlow.Capture);
                var output = outputs.FirstOrDefault(device => device.IsDefault);
                var microphone = inputs.FirstOrDefault(device => device.IsDefault);
                return new AudioMetric(
                    output?.VolumePercent ?? 0,
                    output?.Muted ?? false,
                    output is not null,
                    outputs,
                    output is null ? [] : ReadSessions(enumerator),
                    inputs,
                    microphone?.VolumePercent ?? 0,
                    microphone?.Muted ?? false,
                    microphone is not null,
                    media);
            }
            catch (COMException)
            {
                return new AudioMetric(0, false, false, Media: media);
            }
        }
    }

    public CommandResult SetVolume(int? percent)
    {
        if (percent is not (>= 0 and <= 100))
            return new CommandResult(false, "음량은 0부터 100 사이로 보내 주세요.");
        return Change(endpoint => endpoint.MasterVolumeLevelScalar = percent.Value / 100f, $"PC 음량을 {percent}%로 맞췄습니다.");
    }

    public CommandResult SetMute(int? value)
    {
        if (value is not (0 or 1))
            return new CommandResult(false, "음소거 값은 1(켜기) 또는 0(끄기)이어야 합니다.");
        var muted = value == 1;
        return Change(endpoint => endpoint.Mute = muted, muted ? "PC 소리를 껐습니다." : "PC 소리를 켰습니다.");
    }

    private CommandResult Change(Action<AudioEndpointVolume> change, string message)
    {
        if (!OperatingSystem.IsWindows())
            return new CommandResult(false, "음량 제어는 Windows에서만 사용할 수 있습니다.", Code: "windows-only");
        lock (_gate)
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                    return new CommandResult(false, "기본 출력 장치를 찾지 못했습니다.");
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                change(device.AudioEndpointVolume);
                return new CommandResult(true, message);
            }
            catch (COMException exception)
            {
                return new CommandResult(false, "Windows 오디오 장치를 바꾸지 못했습니다.", Code: $"hresult-{exception.HResult:X8}");
            }
        }
    }

    private static IReadOnlyList<AudioDeviceMetric> ReadDevices(MMDeviceEnumerator enumerator, DataFlow flow)
    {
        string? defaultId = null;
        if (enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            defaultId = defaultDevice.ID;
        }
        var devices = new List<AudioDeviceMetric>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (device)
            {
                var volume = device.AudioEndpointVolume;
                devices.Add(new AudioDeviceMetric(
                    device.ID,
                    device.FriendlyName,
                    string.Equals(device.ID, defaultId, StringComparison.Ordinal),
                    (int)Math.Round(volume.MasterVolumeLevelScalar * 100),
                    volume.Mute));
            }
        }
        return devices;
    }

    private static IReadOnlyList<AudioSessionMetric> ReadSessions(MMDeviceEnumerator enumerator)
    {
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessions = device.AudioSessionManager.Sessions;
        var values = new List<AudioSessionMetric>();
        for (var index = 0; index < sessions.Count; index++)
        {
            var session = sessions[index];
            if (session.IsSystemSoundsSession) continue;
            var processId = (int)session.GetProcessID;
            var name = session.DisplayName;
            if (string.IsNullOrWhiteSpace(name) || name.StartsWith('@'))
            {
                try
                {
                    using var process = Process.GetProcessById(processId);
                    name = process.ProcessName;
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                {
                    continue;
                }
            }
            values.Add(new AudioSessionMetric(
                session.GetSessionInstanceIdentifier,
                processId,
                name,
                (int)Math.Round(session.SimpleAudioVolume.Volume * 100),
                session.SimpleAudioVolume.Mute));
        }
        return values;
    }
}
