using System.Text.Json;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed partial class PowerScheduleStateStore
{
    // The saved schedule; null when there is none or it cannot be read.
    private PowerScheduleMetric? Read()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            return JsonSerializer.Deserialize<PowerScheduleMetric>(File.ReadAllText(_path));
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
