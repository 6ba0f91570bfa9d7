using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RigRoom.Agent;
using RigRoom.Core;

namespace RigRoom.Tests;

// Starts the agent as Program does (AgentApplication.Build(args).Run), on a free loopback port with its own
// temporary RIGROOM_STATE_DIR. The environment is read only while building, so builds are serialized.
public sealed class AgentHost : IAsyncDisposable
{
    private static readonly SemaphoreSlim EnvironmentGate = new(1, 1);

    private readonly Process? _process;

    private AgentHost(WebApplication app, int port, string stateDirectory, Process? process = null)
    {
        App = app;
        _process = process;
        Port = port;
        StateDirectory = stateDirectory;
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public WebApplication App { get; }
    public int Port { get; }
    public string StateDirectory { get; }
    public HttpClient Client { get; }

    public T Service<T>() where T : notnull => App.Services.GetRequiredService<T>();

    // environment: extra RIGROOM_* values (null removes one). prepare: runs on the state folder before the build.
    // configure: runs on the built application before it starts (e.g. a test middleware).
    // ownProcess: runs `dotnet RigRoom.Agent.dll` with the values in its process environment (read by native libraries
    // too, e.g. DISPLAY by System.Drawing), so this process's environment never changes; App is then null.
    public static async Task<AgentHost> StartAsync(IReadOnlyDictionary<string, string?>? environment = null,
        Action<string>? prepare = null, Action<WebApplication>? configure = null, bool ownProcess = false)
    {
        var state = Path.Combine(Path.GetTempPath(), "rigroom-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(state);
        prepare?.Invoke(state);
        var port = FreePort();
        var values = new Dictionary<string, string?>
        {
            ["RIGROOM_AGENT_PORT"] = port.ToString(),
            ["RIGROOM_STATE_DIR"] = state,
            ["RIGROOM_DEVICE_NAME"] = "Test PC",
            ["RIGROOM_FILE_TRANSFER_DIR"] = Path.Combine(state, "received"),
            ["RIGROOM_RELAY_URL"] = $"http://127.0.0.1:{FreePort()}",
            ["RIGROOM_ALLOW_POWER_COMMANDS"] = null,
            ["RIGROOM_BOOT_SERVICE"] = null,
            ["RIGROOM_WINDOWS_ACCOUNT"] = null,
        };
        foreach (var (key, value) in environment ?? new Dictionary<string, string?>()) values[key] = value;

        if (ownProcess) return await StartProcessAsync(values, port, state);
        WebApplication app;
        await EnvironmentGate.WaitAsync();
        var previous = values.Keys.ToDictionary(key => key, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var (key, value) in values) Environment.SetEnvironmentVariable(key, value);
            app = AgentApplication.Build(["--Logging:LogLevel:Default=Warning"]);
        }
        finally
        {
            foreach (var (key, value) in previous) Environment.SetEnvironmentVariable(key, value);
            EnvironmentGate.Release();
        }

        configure?.Invoke(app);
        await app.StartAsync();
        return new AgentHost(app, port, state);
    }

    private static async Task<AgentHost> StartProcessAsync(Dictionary<string, string?> values, int port, string state)
    {
        var start = new ProcessStartInfo("dotnet", [typeof(AgentApplication).Assembly.Location, "--Logging:LogLevel:Default=Warning"]);
        foreach (var (key, value) in values)
            if (value is null) start.Environment.Remove(key);
            else start.Environment[key] = value;
        var host = new AgentHost(null!, port, state, Process.Start(start));
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                (await host.Client.GetAsync("/health")).EnsureSuccessStatusCode();
                return host;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !host._process!.HasExited) { await Task.Delay(200); }
            catch
            {
                await host.DisposeAsync();
                throw;
            }
        }
    }

    // Pairs a phone with the current code, as the app does over the LAN.
    public async Task<PairingBundle> PairAsync(string clientName = "Test phone")
    {
        var setup = await Client.GetFromJsonAsync<SetupResponse>("/api/v1/setup");
        var response = await Client.PostAsJsonAsync("/api/v1/pair", new PairRequest(setup!.PairingCode, clientName));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<PairingBundle>())!;
    }

    public HttpRequestMessage Authorized(HttpMethod method, string path, string accessToken)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        if (_process is { } process)
        {
            process.Kill();
            await process.WaitForExitAsync();
            process.Dispose();
            Directory.Delete(StateDirectory, recursive: true);
            return;
        }
        try
        {
            await App.StopAsync();
        }
        finally
        {
            await App.DisposeAsync();
            try { Directory.Delete(StateDirectory, recursive: true); } catch (IOException) { }
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
