using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using RigRoom.Agent.Services;
using RigRoom.Core;

namespace RigRoom.Desktop.Tests;

public sealed class BackgroundModeTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static string DesktopExecutable => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RigRoom.exe");

    [Theory]
    [InlineData(false, 20, true, true)]   // crashed 20 s ago: recover
    [InlineData(true, 20, true, false)]   // shut down cleanly
    [InlineData(false, 5, true, false)]   // heartbeat still fresh
    [InlineData(false, 600, true, false)] // too old to be this session
    [InlineData(false, 20, false, false)] // another program's heartbeat
    public void MainProgramIsRecoveredOnlyAfterItsOwnRecentCrash(bool graceful, int secondsAgo, bool agentBeside, bool expected)
    {
        var directory = TestFiles.NewDirectory();
        try
        {
            var now = DateTimeOffset.UtcNow;
            var target = Path.Combine(directory, "RigRoom.exe");
            File.WriteAllText(target, "");
            var health = new AgentHealthHeartbeatService.AgentHealthState(
                4242, Path.Combine(directory, agentBeside ? (OperatingSystem.IsWindows() ? "RigRoom.Agent.exe" : "RigRoom.Agent") : "Other.exe"), now.AddHours(-1), now.AddSeconds(-secondsAgo), graceful);
            File.WriteAllText(Path.Combine(directory, AgentHealthHeartbeatService.FileName), JsonSerializer.Serialize(health, Web));

            Assert.Equal(expected, StarterAgent.ShouldRecoverMainProgram(directory, target, now));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void NothingIsRecoveredWithoutHeartbeatTargetOrReadableState()
    {
        var directory = TestFiles.NewDirectory();
        try
        {
            var target = Path.Combine(directory, "RigRoom.exe");
            Assert.False(StarterAgent.ShouldRecoverMainProgram(directory, target));
            File.WriteAllText(target, "");
            Assert.False(StarterAgent.ShouldRecoverMainProgram(directory, target));
            File.WriteAllText(Path.Combine(directory, AgentHealthHeartbeatService.FileName), "{ broken");
            Assert.False(StarterAgent.ShouldRecoverMainProgram(directory, target));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task StarterAnswersPhoneCommandsThroughTheRelay()
    {
        var directory = TestFiles.NewDirectory();
        var client = new PairedClient("phone", "access-token-1", Convert.ToBase64String(Enumerable.Range(1, 32).Select(value => (byte)value).ToArray()), DateTimeOffset.UtcNow);
        File.WriteAllText(Path.Combine(directory, "identity.json"), JsonSerializer.Serialize(new AgentIdentity("device-1", new[] { client })));
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var previousRelay = Environment.GetEnvironmentVariable("RIGROOM_RELAY_URL");
        Environment.SetEnvironmentVariable("RIGROOM_RELAY_URL", $"http://127.0.0.1:{((IPEndPoint)relay.LocalEndpoint).Port}");
        var starter = Task.Run(() => StarterAgent.TryHandle(new[]
        {
            "--starter-agent", "--state-dir", directory, "--target", DesktopExecutable, "--instance-suffix", "tests"
        }));
        try
        {
            using var device = await relay.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            var (path, query) = await AcceptWebSocketAsync(device.GetStream());
            Assert.Equal("/ws/device", path);
            Assert.Equal("device-1", query["deviceId"]);
            Assert.Equal(PayloadCrypto.Sha256Base64(client.AccessToken), query["proof"]);
            Assert.Equal("starter", query["channel"]);
            using var socket = CreateServerSocket(device.GetStream());

            var version = typeof(StarterAgent).Assembly.GetName().Version!;
            var ready = await SendAsync(socket, client, new CommandRequest("starter-status", Argument: $"{{\"version\":\"{version.Major}.{version.Minor}.0\"}}", RequestId: "status-1"));
            Assert.True(ready.Accepted, ready.Message);
            Assert.Equal(("status-1", "executed"), (ready.CommandId, ready.Stage));
            using (var status = JsonDocument.Parse(ready.Payload!))
            {
                Assert.Equal("ready", status.RootElement.GetProperty("state").GetString());
                Assert.True(status.RootElement.GetProperty("ready").GetBoolean());
            }

            var mismatch = await SendAsync(socket, client, new CommandRequest("start-rigroom", Argument: $"{{\"version\":\"{version.Major}.{version.Minor + 1}.0\"}}", RequestId: "start-1"));
            Assert.False(mismatch.Accepted);
            Assert.Equal(("failed", "starter-command-rejected"), (mismatch.Stage, mismatch.ErrorCode));
            using (var status = JsonDocument.Parse(mismatch.Payload!))
            {
                Assert.Equal("app-version-mismatch", status.RootElement.GetProperty("state").GetString());
            }

            var refused = await SendAsync(socket, client, new CommandRequest("shutdown", RequestId: "bad id!"));
            Assert.False(refused.Accepted);
            Assert.NotEqual("bad id!", refused.CommandId);
        }
        finally
        {
            StarterAgent.TryHandle(new[] { "--stop-starter", "--instance-suffix", "tests" });
            Assert.True(await starter.WaitAsync(TimeSpan.FromSeconds(10)));
            Environment.SetEnvironmentVariable("RIGROOM_RELAY_URL", previousRelay);
            relay.Stop();
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void PhonePowerModeSetsTheMarkersAndExitCode()
    {
        var directory = TestFiles.NewDirectory();
        try
        {
            var power = Path.Combine(directory, "phone-power-control.enabled");
            var lan = Path.Combine(directory, "private-lan-access.enabled");

            Assert.Equal(0, RunDesktop(directory, "--configure-phone-power", "on"));
            Assert.True(File.Exists(power) && File.Exists(lan));
            Assert.Equal(0, RunDesktop(directory, "--configure-phone-power", "off", "--keep-private-lan"));
            Assert.True(!File.Exists(power) && File.Exists(lan));
            Assert.Equal(0, RunDesktop(directory, "--configure-phone-power", "off"));
            Assert.True(!File.Exists(power) && !File.Exists(lan));
            Assert.Equal(1, RunDesktop(directory, "--configure-phone-power", "maybe"));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    private static async Task<CommandResult> SendAsync(WebSocket socket, PairedClient client, CommandRequest request)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(PayloadCrypto.Encrypt("command", request, client.EncryptionKey), Web);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        var receipt = await ReceiveAsync(socket);
        Assert.Equal("commandReceipt", receipt.Type);
        Assert.Equal("received", PayloadCrypto.Decrypt<CommandResult>(receipt, client.EncryptionKey).Status);
        var result = await ReceiveAsync(socket);
        Assert.Equal("commandResult", result.Type);
        return PayloadCrypto.Decrypt<CommandResult>(result, client.EncryptionKey);
    }

    private static async Task<RemoteEnvelope> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[256 * 1024];
        var count = 0;
        WebSocketReceiveResult result;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), timeout.Token);
            count += result.Count;
        }
        while (!result.EndOfMessage);
        return JsonSerializer.Deserialize<RemoteEnvelope>(Encoding.UTF8.GetString(buffer, 0, count), Web)!;
    }

    private static int RunDesktop(string stateDirectory, params string[] args)
    {
        var underMono = Type.GetType("Mono.Runtime") is not null;
        var arguments = string.Join(" ", args);
        var start = new ProcessStartInfo(underMono ? "mono" : DesktopExecutable, underMono ? $"\"{DesktopExecutable}\" {arguments}" : arguments)
        {
            UseShellExecute = false
        };
        start.EnvironmentVariables["RIGROOM_STATE_DIR"] = stateDirectory;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    /// <summary>The relay's side of the WebSocket handshake; returns the request's path and query.</summary>
    private static async Task<(string Path, Dictionary<string, string> Query)> AcceptWebSocketAsync(Stream stream)
    {
        var header = new StringBuilder();
        while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var value = stream.ReadByte();
            Assert.NotEqual(-1, value);
            header.Append((char)value);
        }
        var lines = header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        var key = lines.Single(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)).Substring(18).Trim();
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        await stream.WriteAsync(response, 0, response.Length);

        var target = new Uri(new Uri("http://127.0.0.1"), lines[0].Split(' ')[1]);
        var query = target.Query.TrimStart('?').Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair.Length > 1 ? pair[1] : ""));
        return (target.AbsolutePath, query);
    }

    // Mono's runtime has WebSocket.CreateFromStream, as .NET has; the net48 reference assemblies do not list it.
    private static WebSocket CreateServerSocket(Stream stream) =>
        (WebSocket)typeof(WebSocket).GetMethod("CreateFromStream", new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) })!
            .Invoke(null, new object?[] { stream, true, null, TimeSpan.FromMinutes(1) })!;
}
