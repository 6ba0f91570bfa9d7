using System.Net;
using System.Text.Json;
using RigRoom.Agent.Services;
using RigRoom.Core;

namespace RigRoom.Tests;

public sealed class CommandPowerTests
{
    [Fact]
    public async Task PowerCommandsScheduleShowAndCancel()
    {
        var calls = new List<string>();
        await using var host = await CommandTestKit.StartWithPowerRunAsync(arguments =>
        {
            lock (calls) calls.Add(arguments);
            return 0;
        });
        var phone = await host.PairAsync();

        var (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("shutdown", 600, RequestId: "power-1"));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("power-1", result.CommandId);
        Assert.Equal(PowerScheduleService.BuildArguments(false, 600), Assert.Single(calls));
        var telemetry = await CommandTestKit.WaitForTelemetryAsync(host, phone,
            value => value.GetProperty("powerSchedule").ValueKind == JsonValueKind.Object);
        var schedule = telemetry.GetProperty("powerSchedule");
        Assert.Equal("shutdown", schedule.GetProperty("action").GetString());
        Assert.InRange(schedule.GetProperty("executeAt").GetDateTimeOffset() - DateTimeOffset.UtcNow,
            TimeSpan.FromSeconds(580), TimeSpan.FromSeconds(601));

        (status, _) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("power-cancel"));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("/a", calls[^1]);
        await CommandTestKit.WaitForTelemetryAsync(host, phone,
            value => value.GetProperty("powerSchedule").ValueKind == JsonValueKind.Null);

        // 0 = now: shutdown.exe gets its shortest delay and the schedule is still recorded ahead.
        (status, _) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("restart"));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(PowerScheduleService.BuildArguments(true, 0), calls[^1]);
        Assert.Equal("restart", host.Service<PowerScheduleStateStore>().Current?.Action);
    }

    [Fact]
    public async Task PowerCommandsAreRefusedWithTheReason()
    {
        var calls = new List<string>();
        var exitCode = 5;
        await using var host = await CommandTestKit.StartWithPowerRunAsync(arguments =>
        {
            lock (calls) calls.Add(arguments);
            return exitCode;
        });
        var phone = await host.PairAsync();
        var store = host.Service<PowerScheduleStateStore>();

        // Windows refuses: nothing is recorded as scheduled.
        var (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("shutdown", 60));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("windows-power-5", result.Code);
        Assert.Contains("관리자 권한", result.Message);
        Assert.Null(store.Current);

        // Remote power turned off on the PC.
        calls.Clear();
        exitCode = 0;
        host.Service<AgentFeatureSettings>().SetRemotePower(false);
        (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("shutdown", 60));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("remote-power-disabled", result.Code);
        Assert.Empty(calls);
        Assert.Null(store.Current);
    }
}
