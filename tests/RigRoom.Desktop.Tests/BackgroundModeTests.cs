using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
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
        var client = Pair(directory);
        using var relay = new StandIns(StandIns.FreePort());
        var previousRelay = Environment.GetEnvironmentVariable("RIGROOM_RELAY_URL");
        Environment.SetEnvironmentVariable("RIGROOM_RELAY_URL", $"http://127.0.0.1:{relay.Port}");
        var starter = Task.Run(() => StarterAgent.TryHandle(new[]
        {
            "--starter-agent", "--state-dir", directory, "--target", DesktopExecutable, "--instance-suffix", "tests"
        }));
        try
        {
            using var socket = await PhoneAsync(relay.Port, client);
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
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task RigRoomWaitsForTheFeed_ThenStartsItsAgentAndAStarterOnItsStateFolder_AndQuitsGracefully()
    {
        var directory = TestFiles.NewDirectory();
        var client = Pair(directory);
        var (port, agentPort) = (StandIns.FreePort(), StandIns.FreePort());
        var environment = new Dictionary<string, string?>
        {
            ["RIGROOM_STATE_DIR"] = directory, ["RIGROOM_AGENT_PORT"] = agentPort.ToString(), ["RIGROOM_RELAY_URL"] = $"http://127.0.0.1:{port}"
        };
        foreach (var name in environment.Keys.ToArray())
        {
            (environment[name], var value) = (Environment.GetEnvironmentVariable(name), environment[name]);
            Environment.SetEnvironmentVariable(name, value);
        }
        Dialogs.Capture(() => { }); // a display for the window
        // RigRoom.exe (its agent copied beside it) as the entry assembly of a domain of its own, as Environment.ProcessPath reads it.
        var domain = AppDomain.CreateDomain("RigRoom", null, AppDomain.CurrentDomain.SetupInformation);
        var desktop = (Desktop)domain.CreateInstanceAndUnwrap(typeof(Desktop).Assembly.FullName, typeof(Desktop).FullName);
        desktop.PointAt(port);
        var runValue = desktop.RunValue;
        var main = new Thread(() => domain.ExecuteAssembly(DesktopExecutable));
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        StandIns? servers = null;
        try
        {
            // The feed does not answer yet: the check offers to try again, and nothing in the window can be used.
            Eventually(() => desktop.Asking);
            Assert.Equal(0, desktop.Usable);
            servers = new StandIns(port);
            desktop.TryAgain();
            using var http = new HttpClient();
            Eventually(() => http.GetAsync($"http://127.0.0.1:{agentPort}/api/v1/setup").ContinueWith(answer => answer.Status == TaskStatus.RanToCompletion && answer.Result.IsSuccessStatusCode).Result);
            Assert.Equal(7, desktop.Usable);
            using (var socket = await PhoneAsync(port, client))
            {
                Assert.True((await SendAsync(socket, client, new CommandRequest("starter-status", RequestId: "status-1"))).Accepted);
            }

            // Each toggle, clicked once as a user does once the window shows the agent's settings, reaches the place its handler writes to.
            Eventually(() => desktop.Refreshing);
            bool Setting(string name)
            {
                using var settings = JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{agentPort}/api/v1/settings").Result);
                return settings.RootElement.GetProperty(name).GetBoolean();
            }
            var phoneAccess = desktop.Click("_phoneAccess");
            Eventually(() => Setting("phoneConnectionsEnabled") == phoneAccess);
            var remotePower = desktop.Click("_remotePower");
            Eventually(() => Setting("remotePowerEnabled") == remotePower);
            var runAtStartup = desktop.Click("_runAtStartup");
            Eventually(() => desktop.RunValue is not null == runAtStartup);
            Assert.True(desktop.Click("_allowPhoneAccess"));
            Eventually(() => File.Exists(Path.Combine(directory, "private-lan-access.enabled")));
            Assert.True(desktop.Click("_phonePower"));
            Eventually(() => File.Exists(Path.Combine(directory, "phone-power-control.enabled")));

            desktop.Quit();
            Assert.True(main.Join(30_000));
            var health = JsonSerializer.Deserialize<AgentHealthHeartbeatService.AgentHealthState>(File.ReadAllText(Path.Combine(directory, AgentHealthHeartbeatService.FileName)), Web)!;
            Assert.True(health.Graceful);
        }
        finally
        {
            if (main.IsAlive) desktop.Quit();
            desktop.RunValue = runValue;
            foreach (var starter in ProcessesNaming(DesktopExecutable)) Process.GetProcessById(starter).Kill();
            servers?.Dispose();
            foreach (var variable in environment) Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void ApplyUpdateReplacesTheInstalledRigRoomAndStartsIt()
    {
        var directory = TestFiles.NewDirectory();
        // The installed RigRoom.exe where a LocalAppData of this directory puts it.
        var target = Path.Combine(directory, "Programs", "RigRoom", "RigRoom.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, "an older RigRoom");
        using var previous = Process.Start("true")!;
        previous.WaitForExit();
        Dialogs.Capture(() => { }); // a display for the RigRoom it starts
        try
        {
            Assert.Equal(0, RunDesktop(directory, "--apply-update", target, previous.Id.ToString()));
            Assert.Equal(File.ReadAllBytes(DesktopExecutable), File.ReadAllBytes(target));
            Process.GetProcessById(Assert.Single(ProcessesNaming(target))).Kill();
        }
        finally
        {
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

    private static PairedClient Pair(string directory)
    {
        var client = new PairedClient("phone", "access-token-1", Convert.ToBase64String(Enumerable.Range(1, 32).Select(value => (byte)value).ToArray()), DateTimeOffset.UtcNow);
        File.WriteAllText(Path.Combine(directory, "identity.json"), JsonSerializer.Serialize(new AgentIdentity("device-1", new[] { client })));
        return client;
    }

    private static async Task<WebSocket> PhoneAsync(int port, PairedClient client)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws/phone?deviceId=device-1&proof={Uri.EscapeDataString(PayloadCrypto.Sha256Base64(client.AccessToken))}&channel=starter"), CancellationToken.None);
        return socket;
    }

    private static async Task<CommandResult> SendAsync(WebSocket socket, PairedClient client, CommandRequest request)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(PayloadCrypto.Encrypt("command", request, client.EncryptionKey), Web);
        // The relay drops what the phone sends while the starter is not connected yet: send again until it answers.
        var answer = ReceiveAsync(socket);
        do await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        while (await Task.WhenAny(answer, Task.Delay(3000)) != answer);
        var receipt = await answer;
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
        start.EnvironmentVariables["RIGROOM_STATE_DIR"] = start.EnvironmentVariables["HOME"] = start.EnvironmentVariables["XDG_DATA_HOME"] = stateDirectory;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    private static void Eventually(Func<bool> condition)
    {
        for (var attempt = 0; !condition(); attempt++)
        {
            Assert.True(attempt < 120, "Timed out.");
            Thread.Sleep(500);
        }
    }

    /// <summary>The processes whose command line names this text.</summary>
    private static IEnumerable<int> ProcessesNaming(string text) =>
        Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => int.TryParse(name, out _) && Read(Path.Combine("/proc", name, "cmdline")).Contains(text)).Select(int.Parse).ToArray();

    private static string Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return ""; }
    }
}

/// <summary>Runs in RigRoom.exe's own application domain: points it at the stand-ins and looks at and presses its window.</summary>
internal sealed class Desktop : MarshalByRefObject
{
    private static Form Window => Application.OpenForms.OfType<MainWindow>().First();

    /// <summary>A dialog of the update check is open over the window.</summary>
    public bool Asking => Application.OpenForms.Count > 1;

    /// <summary>How many of the window's six groups and the tray's Apply update… can be used.</summary>
    public int Usable => Window.Controls.Cast<Control>().Select(control => control.Enabled).Append(Field<ToolStripMenuItem>("_trayApply").Enabled).Count(enabled => enabled);

    public void PointAt(int port)
    {
        foreach (var type in new[] { typeof(ApplicationUpdater), typeof(LordarioAccountService) })
            type.GetField("Http", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new HttpClient(new ToListener(port)));
    }

    public void TryAgain()
    {
        var dialog = Application.OpenForms.Cast<Form>().Last();
        dialog.Invoke(new Action(() => dialog.DialogResult = DialogResult.OK));
    }

    /// <summary>The window has shown the agent's settings and refreshes them from now on.</summary>
    public bool Refreshing => Field<System.Windows.Forms.Timer>("_refreshTimer").Enabled;

    /// <summary>Clicks the window's check box on the window's thread, as a user does; whether it is checked after.</summary>
    public bool Click(string name) => (bool)Window.Invoke(new Func<bool>(() =>
    {
        var box = Field<CheckBox>(name);
        typeof(CheckBox).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, new object[] { EventArgs.Empty });
        return box.Checked;
    }));

    /// <summary>HKCU Run\RigRoom as the window's registry holds it (Mono's registry caches per domain); null when absent.</summary>
    public string? RunValue
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistration.RunKeyPath);
            return key?.GetValue(StartupRegistration.ValueName) as string;
        }
        set
        {
            if (value is null) StartupRegistration.DisableForCurrentUser();
            else using (var key = Registry.CurrentUser.CreateSubKey(StartupRegistration.RunKeyPath)) key.SetValue(StartupRegistration.ValueName, value);
        }
    }

    /// <summary>The tray's Quit RigRoom.</summary>
    public void Quit() => Window.Invoke(new Action(() => Field<ToolStripMenuItem>("_trayQuit").PerformClick()));

    private static T Field<T>(string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Window);
}
