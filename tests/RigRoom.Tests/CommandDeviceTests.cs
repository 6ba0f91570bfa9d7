using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using RigRoom.Core;

namespace RigRoom.Tests;

public sealed class CommandDeviceTests
{
    [XvfbFact]
    public async Task ScreenshotCapturesTheDisplayAsPng()
    {
        // -displayfd: Xvfb takes a free display and writes its number once it accepts clients; -noreset: it does not
        // restart (refusing clients meanwhile) each time the last client leaves.
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -noreset -screen 0 640x480x24 -nolisten tcp")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        xvfb.ErrorDataReceived += delegate { };
        xvfb.BeginErrorReadLine();
        try
        {
            // An agent process of its own, as under xvfb-run: System.Drawing opens the display its native environment names.
            await using var host = await AgentHost.StartAsync(
                new Dictionary<string, string?> { ["DISPLAY"] = ":" + await xvfb.StandardOutput.ReadLineAsync() }, ownProcess: true);
            var phone = await host.PairAsync();

            var (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("screenshot"));

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("image/png", result.ContentType);
            Assert.EndsWith(".png", result.FileName);
            var png = Convert.FromBase64String(result.Payload!);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            Assert.Equal(640, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
            Assert.Equal(480, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

            (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("screenshot", 1));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("1번", result.Message);
        }
        finally
        {
            xvfb.Kill();
            await xvfb.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task DeviceCommandsCheckTheirValueThenSayWhyTheyCannotRun()
    {
        await using var host = await AgentHost.StartAsync();
        var phone = await host.PairAsync();

        foreach (var command in new[]
                 {
                     new CommandRequest("volume", 140),
                     new CommandRequest("mute", 2),
                     new CommandRequest("media", Argument: "rewind"),
                     new CommandRequest("monitor-power", Argument: "dim")
                 })
        {
            var (status, result) = await CommandTestKit.SendAsync(host, phone, command);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Null(result.Code);
        }

        if (OperatingSystem.IsWindows()) return;
        foreach (var command in new[]
                 {
                     new CommandRequest("volume", 40),
                     new CommandRequest("mute", 1),
                     new CommandRequest("media", Argument: "play-pause"),
                     new CommandRequest("monitor-power", 0, "off")
                 })
        {
            var (status, result) = await CommandTestKit.SendAsync(host, phone, command);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("windows-only", result.Code);
            Assert.Contains("Windows에서만", result.Message);
        }
    }

    [Fact]
    public async Task UnknownCommandAndWindowsPasswordOverHttpAreRefused()
    {
        await using var host = await AgentHost.StartAsync();
        var phone = await host.PairAsync();

        var (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("format-disk", RequestId: "x-1"));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("unknown-command", result.Code);
        Assert.Equal("x-1", result.CommandId);
        Assert.Equal("rejected", result.Status);

        (status, _) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("windows-login", Argument: "secret"));
        Assert.Equal(HttpStatusCode.Forbidden, status);
    }

    private sealed class XvfbFactAttribute : FactAttribute
    {
        public XvfbFactAttribute()
        {
            if (!CommandTestKit.OnPath("Xvfb")) Skip = "Xvfb is not installed.";
        }
    }
}
