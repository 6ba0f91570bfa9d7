using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RigRoom.Agent;
using RigRoom.Agent.Services;
using RigRoom.Core;

namespace RigRoom.Tests;

// The agent's HTTP endpoints, each through AgentApplication.Build as Program runs it. Run inside `unshare -n`.
public sealed class AgentHttpTests
{
    private const string LanClientHeader = "X-Test-Lan-Client";

    [Fact]
    public async Task HealthAnswers()
    {
        await using var host = await AgentHost.StartAsync();
        var health = await host.Client.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal("rigroom-agent", health.GetProperty("service").GetString());
    }

    [Fact]
    public async Task SetupPageAndQrAreShownOnlyOnThisPc()
    {
        await using var host = await AgentHost.StartAsync(configure: SimulateLanClient);
        var setup = (await host.Client.GetFromJsonAsync<SetupResponse>("/api/v1/setup"))!;
        var page = await host.Client.GetStringAsync("/");
        Assert.Contains("Test PC", page);
        Assert.Contains($"{setup.PairingCode[..4]} {setup.PairingCode[4..]}", page);
        Assert.Contains(setup.PairingCodeExpiresAt.ToLocalTime().ToString("HH:mm"), page);
        Assert.Contains(setup.DirectUrl, page);
        Assert.Contains($"/setup/qr?v={setup.PairingCodeExpiresAt.ToUnixTimeSeconds()}", page);

        using var qr = await host.Client.GetAsync("/setup/qr");
        Assert.Equal("image/png", qr.Content.Headers.ContentType?.MediaType);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, (await qr.Content.ReadAsByteArrayAsync())[..4]);

        foreach (var path in new[] { "/", "/setup/qr", "/api/v1/setup", "/api/v1/settings" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Add(LanClientHeader, "1");
            Assert.Equal(HttpStatusCode.NotFound, (await host.Client.SendAsync(request)).StatusCode);
        }

        // A web page open in this PC's browser may not read the pairing code or send settings.
        using var fromPage = new HttpRequestMessage(HttpMethod.Options, "/api/v1/settings");
        fromPage.Headers.Add("Origin", "http://pages.example");
        fromPage.Headers.Add("Access-Control-Request-Method", "POST");
        Assert.False((await host.Client.SendAsync(fromPage)).Headers.Contains("Access-Control-Allow-Origin"));
        using var read = new HttpRequestMessage(HttpMethod.Get, "/api/v1/setup");
        read.Headers.Add("Origin", "http://pages.example");
        Assert.False((await host.Client.SendAsync(read)).Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task SetupJsonDescribesThePairing()
    {
        await using var host = await AgentHost.StartAsync();
        var setup = (await host.Client.GetFromJsonAsync<SetupResponse>("/api/v1/setup"))!;
        var relay = host.Service<AgentOptions>().RelayUrl!;
        Assert.Equal("Test PC", setup.DeviceName);
        Assert.Equal(host.Service<AgentIdentityStore>().DeviceId, setup.DeviceId);
        Assert.Matches("^[A-HJ-NP-Z2-9]{8}$", setup.PairingCode);
        Assert.Equal($"rigroom://pair?code={setup.PairingCode}&relay={Uri.EscapeDataString(relay)}", setup.PairingUri);
        // Only loopback exists in the test namespace: the PC address falls back to it.
        Assert.Equal($"http://127.0.0.1:{host.Port}", setup.DirectUrl);
    }

    [Fact]
    public async Task PairingHandsOutKeysOnceAndRenewsTheCode()
    {
        await using var host = await AgentHost.StartAsync();
        var before = (await host.Client.GetFromJsonAsync<SetupResponse>("/api/v1/setup"))!;
        var bundle = await host.PairAsync("Pixel");
        Assert.Equal(before.DeviceId, bundle.DeviceId);
        Assert.Matches("^[0-9a-f]{64}$", bundle.AccessToken);
        Assert.Equal(32, Convert.FromBase64String(bundle.EncryptionKey).Length);
        Assert.Equal("Pixel", Assert.Single(host.Service<AgentIdentityStore>().Clients).Name);

        var after = (await host.Client.GetFromJsonAsync<SetupResponse>("/api/v1/setup"))!;
        Assert.NotEqual(before.PairingCode, after.PairingCode);
        using var reused = await host.Client.PostAsJsonAsync("/api/v1/pair", new PairRequest(before.PairingCode, "Again"));
        Assert.Equal(HttpStatusCode.Unauthorized, reused.StatusCode);
    }

    [Fact]
    public async Task NinthPairingTryWithinAMinuteIsRefused()
    {
        await using var host = await AgentHost.StartAsync();
        for (var attempt = 0; attempt < 8; attempt++)
        {
            using var wrong = await host.Client.PostAsJsonAsync("/api/v1/pair", new PairRequest("WRONG123", "Guess"));
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        }
        var code = (await host.Client.GetFromJsonAsync<SetupResponse>("/api/v1/setup"))!.PairingCode;
        using var limited = await host.Client.PostAsJsonAsync("/api/v1/pair", new PairRequest(code, "Ninth"));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, limited.StatusCode); // the rate limiter's rejection
        Assert.Empty(host.Service<AgentIdentityStore>().Clients);
    }

    [Fact]
    public async Task TelemetryReportsThisMachineToAPairedPhone()
    {
        var schedule = new PowerScheduleMetric("restart", DateTimeOffset.UtcNow.AddHours(1));
        await using var host = await AgentHost.StartAsync(prepare: state =>
        {
            WritePrograms(state, new RegisteredProgram("self", "Test host", Environment.ProcessPath!));
            File.WriteAllText(Path.Combine(state, "power-schedule.json"), JsonSerializer.Serialize(schedule));
        });
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.GetAsync("/api/v1/telemetry")).StatusCode);
        var bundle = await host.PairAsync();

        // A sample taken right after another spans too few clock ticks to show load: read until one spans a busy second.
        using var busy = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        var spinner = Task.Run(() => { while (!busy.IsCancellationRequested) { } });
        TelemetrySnapshot telemetry;
        do
        {
            await Task.Delay(1100);
            telemetry = await GetAsync<TelemetrySnapshot>(host, "/api/v1/telemetry", bundle.AccessToken);
        }
        while (telemetry.Cpu.UsagePercent < 0.1 && !busy.IsCancellationRequested);
        busy.Cancel();
        await spinner;

        Assert.InRange(telemetry.Cpu.UsagePercent, 0.1, 100);
        Assert.Equal(Environment.ProcessorCount, telemetry.Cpu.LogicalProcessorCount);
        Assert.Equal(MemTotalBytes(), telemetry.Memory.TotalBytes);
        Assert.InRange(telemetry.Memory.UsedBytes, 1, telemetry.Memory.TotalBytes - 1);
        Assert.Contains(telemetry.Disks, disk => disk.TotalBytes > 0 && disk.UsedBytes > 0);
        Assert.InRange(telemetry.Processes.Count, 2, 80);
        Assert.True(telemetry.Processes[0].Registered);
        Assert.Equal(Environment.ProcessPath, telemetry.Processes[0].Path);
        Assert.Contains(telemetry.Processes, process => process.Id == Environment.ProcessId);
        Assert.Equal("running", Assert.Single(telemetry.RegisteredPrograms!).State);
        Assert.NotNull(telemetry.Audio);
        Assert.Equal("unsupported", telemetry.WindowsSession!.State);
        Assert.NotNull(telemetry.Displays);
        Assert.Equal(schedule.Action, telemetry.PowerSchedule!.Action);
        Assert.True(telemetry.RemotePowerEnabled);
        Assert.True(telemetry.MobileRemoteControlEnabled);
        Assert.Equal(Path.Combine(host.StateDirectory, "received"), telemetry.FileTransferDirectory);
    }

    [Fact]
    public async Task ProgramsFollowProgramsJson()
    {
        string? state = null;
        await using var host = await AgentHost.StartAsync(prepare: directory =>
        {
            state = directory;
            WritePrograms(directory,
                new RegisteredProgram("self", "Test host", Environment.ProcessPath!),
                new RegisteredProgram("folder", "State", directory),
                new RegisteredProgram("gone", "Gone", Path.Combine(directory, "gone.exe")));
        });
        var bundle = await host.PairAsync();
        var programs = await GetAsync<RegisteredProgramMetric[]>(host, "/api/v1/programs", bundle.AccessToken);
        var self = programs.Single(program => program.Id == "self");
        Assert.True(self.IsRunning);
        Assert.Contains(Environment.ProcessId, self.ProcessIds);
        Assert.Equal(("running", "application"), (self.State, self.Kind));
        var folder = programs.Single(program => program.Id == "folder");
        Assert.Equal((false, "stopped", "folder"), (folder.IsRunning, folder.State, folder.Kind));
        Assert.Equal("missing", programs.Single(program => program.Id == "gone").State);

        WritePrograms(state!, new RegisteredProgram("only", "Only", state!));
        programs = await GetAsync<RegisteredProgramMetric[]>(host, "/api/v1/programs", bundle.AccessToken);
        Assert.Equal("only", Assert.Single(programs).Id);
    }

    [Fact]
    public async Task TurningPhoneConnectionsOffClosesThePhoneJobs()
    {
        await using var host = await AgentHost.StartAsync();
        var bundle = await host.PairAsync();
        var settings = await host.Client.GetFromJsonAsync<AgentSettings>("/api/v1/settings");
        Assert.Equal(new AgentSettings(true, true, true, Path.Combine(host.StateDirectory, "received")), settings);

        using var off = await host.Client.PostAsJsonAsync("/api/v1/settings", new AgentSettings(PhoneConnectionsEnabled: false));
        Assert.Equal(settings! with { PhoneConnectionsEnabled = false }, await off.Content.ReadFromJsonAsync<AgentSettings>());
        var code = (await host.Client.GetFromJsonAsync<SetupResponse>("/api/v1/setup"))!.PairingCode;
        using var pair = await host.Client.PostAsJsonAsync("/api/v1/pair", new PairRequest(code, "Late"));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, pair.StatusCode);
        foreach (var path in new[] { "/api/v1/telemetry", "/api/v1/programs" })
        {
            using var request = host.Authorized(HttpMethod.Get, path, bundle.AccessToken);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await host.Client.SendAsync(request)).StatusCode);
        }
    }

    [Fact]
    public async Task SettingsRefusalsCarryTheSettersMessage()
    {
        await using var host = await AgentHost.StartAsync(new Dictionary<string, string?> { ["RIGROOM_ALLOW_POWER_COMMANDS"] = "false" });
        Assert.False((await host.Client.GetFromJsonAsync<AgentSettings>("/api/v1/settings"))!.RemotePowerEnabled);
        using var power = await host.Client.PostAsJsonAsync("/api/v1/settings", new AgentSettings(RemotePowerEnabled: true));
        Assert.Equal(HttpStatusCode.BadRequest, power.StatusCode);
        Assert.Equal("이 PC의 원격 전원 기능이 관리자 정책에 의해 차단되어 있습니다.", await ErrorOf(power));
        using var empty = await host.Client.PostAsJsonAsync("/api/v1/settings", new AgentSettings(FileTransferDirectory: " "));
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("저장 폴더를 선택해 주세요.", await ErrorOf(empty));

        var folder = Path.Combine(host.StateDirectory, "inbox");
        using var moved = await host.Client.PostAsJsonAsync("/api/v1/settings", new AgentSettings(FileTransferDirectory: folder));
        Assert.Equal(folder, (await moved.Content.ReadFromJsonAsync<AgentSettings>())!.FileTransferDirectory);
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public async Task WithoutFoldersSetStateAndReceivedFilesGoUnderAnEmptyHome()
    {
        var home = Directory.CreateTempSubdirectory("rigroom-home-").FullName;
        await using (var host = await AgentHost.StartAsync(new Dictionary<string, string?>
            { ["HOME"] = home, ["XDG_DATA_HOME"] = null, ["RIGROOM_STATE_DIR"] = null, ["RIGROOM_FILE_TRANSFER_DIR"] = null }, ownProcess: true))
        {
            var settings = await host.Client.GetFromJsonAsync<AgentSettings>("/api/v1/settings");
            Assert.Equal(Path.Combine(home, "Documents", "RigRoom"), settings!.FileTransferDirectory);
            Assert.True(File.Exists(Path.Combine(home, ".local", "share", "RigRoom", AgentIdentityStore.FileName)));
        }
        Directory.Delete(home, recursive: true);
    }

    [Fact]
    public async Task HeartbeatIsKeptAndMarkedGracefulOnAStop()
    {
        await using var host = await AgentHost.StartAsync();
        var path = Path.Combine(host.StateDirectory, AgentHealthHeartbeatService.FileName);
        var first = await WaitForAsync(() => ReadHealth(path), health => health is not null);
        Assert.Equal((Environment.ProcessId, false), (first!.ProcessId, first.Graceful));
        var later = await WaitForAsync(() => ReadHealth(path), health => health?.HeartbeatAt > first.HeartbeatAt);
        Assert.InRange(later!.HeartbeatAt - first.HeartbeatAt, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(8));
        await host.App.StopAsync();
        Assert.True(ReadHealth(path)!.Graceful);
    }

    private static void SimulateLanClient(WebApplication app) => app.Use(async (HttpContext context, RequestDelegate next) =>
    {
        // A phone on the LAN, without sending anything off loopback: the agent sees a TEST-NET-1 address.
        if (context.Request.Headers.ContainsKey(LanClientHeader)) context.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.10");
        await next(context);
    });

    internal static void WritePrograms(string state, params RegisteredProgram[] programs) =>
        File.WriteAllText(Path.Combine(state, ProgramRegistryService.FileName), JsonSerializer.Serialize(programs));

    private static async Task<T> GetAsync<T>(AgentHost host, string path, string token)
    {
        using var request = host.Authorized(HttpMethod.Get, path, token);
        using var response = await host.Client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    private static async Task<string?> ErrorOf(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();

    private static long MemTotalBytes() => 1024 * long.Parse(File.ReadLines("/proc/meminfo")
        .First(line => line.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);

    private static AgentHealthHeartbeatService.AgentHealthState? ReadHealth(string path)
    {
        try { return JsonSerializer.Deserialize<AgentHealthHeartbeatService.AgentHealthState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
        catch (Exception exception) when (exception is IOException or JsonException) { return null; }
    }

    private static async Task<T> WaitForAsync<T>(Func<T> read, Func<T, bool> done)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var value = read();
            if (done(value)) return value;
            await Task.Delay(100);
        }
        return read();
    }
}
