using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using RigRoom.Core;

namespace RigRoom.Tests;

public sealed class CommandDeviceTests
{
    [XvfbFact]
    public async Task ScreenshotCapturesTheDisplayAsPng()
    {
        var number = Random.Shared.Next(200, 900);
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{number} -screen 0 640x480x24 -nolisten tcp")
        {
            UseShellExecute = false,
            RedirectStandardError = true
        })!;
        var previousDisplay = Environment.GetEnvironmentVariable("DISPLAY");
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!File.Exists($"/tmp/.X11-unix/X{number}") && DateTime.UtcNow < deadline) await Task.Delay(100);
            SetDisplay($":{number}");
            await using var host = await AgentHost.StartAsync();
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
            SetDisplay(previousDisplay);
            xvfb.Kill();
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

    // libgdiplus opens the display named by the native environment, which Environment.SetEnvironmentVariable does not change.
    private static void SetDisplay(string? display)
    {
        Environment.SetEnvironmentVariable("DISPLAY", display);
        if (display is null) UnsetEnvironment("DISPLAY");
        else SetEnvironment("DISPLAY", display, 1);
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnvironment(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetEnvironment(string name);

    private sealed class XvfbFactAttribute : FactAttribute
    {
        public XvfbFactAttribute()
        {
            if (!CommandTestKit.OnPath("Xvfb")) Skip = "Xvfb is not installed.";
        }
    }
}
