using System.Diagnostics;
using System.Net;
using System.Text.Json;
using RigRoom.Core;

namespace RigRoom.Tests;

public sealed class CommandProcessTests
{
    [Fact]
    public async Task LaunchProgramStartsTheRegisteredProgram()
    {
        string? marker = null;
        await using var host = await AgentHost.StartAsync(prepare: state =>
        {
            var script = Path.Combine(state, "notes.sh");
            marker = Path.Combine(state, "launched.txt");
            File.WriteAllText(script, "#!/bin/sh\necho launched > \"$(dirname \"$0\")/launched.txt\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            WritePrograms(state, ("notes", "Notes", script));
        });
        var phone = await host.PairAsync();

        var (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("launch-program", Argument: "notes"));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(result.Accepted, result.Message);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(marker) && DateTime.UtcNow < deadline) await Task.Delay(100);
        Assert.True(File.Exists(marker), "The registered program did not run.");
    }

    [Fact]
    public async Task KillProcessEndsOnlyAnAllowedProcess()
    {
        using var child = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false })!;
        try
        {
            // Registered programs come first in telemetry, so the child is among the processes the phone sees.
            await using var host = await AgentHost.StartAsync(prepare: state =>
                WritePrograms(state, ("sleep", "Sleep", child.MainModule!.FileName)));
            var phone = await host.PairAsync();
            await CommandTestKit.WaitForTelemetryAsync(host, phone, telemetry => telemetry.GetProperty("processes")
                .EnumerateArray().Any(item => item.GetProperty("id").GetInt32() == child.Id));

            foreach (var protectedId in new[] { 1, Environment.ProcessId })
            {
                var (refusedStatus, refused) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("kill-process", protectedId));
                Assert.Equal(HttpStatusCode.BadRequest, refusedStatus);
                Assert.Equal("protected-process", refused.Code);
            }

            var (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("kill-process", child.Id));

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(child.WaitForExit(5000), result.Message);
        }
        finally
        {
            if (!child.HasExited) child.Kill();
        }
    }

    private static void WritePrograms(string state, params (string Id, string Name, string Path)[] programs) =>
        File.WriteAllText(Path.Combine(state, "programs.json"), JsonSerializer.Serialize(
            programs.Select(item => new { id = item.Id, name = item.Name, path = item.Path })));
}
