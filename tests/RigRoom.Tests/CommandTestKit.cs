using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RigRoom.Core;

namespace RigRoom.Tests;

// Sends commands to an agent started by AgentHost, as the phone does over the LAN.
internal static class CommandTestKit
{
    private static readonly AsyncLocal<Func<string, int>?> PowerRun = new();

    static CommandTestKit()
    {
        DiagnosticListener.AllListeners.Subscribe(new HostBuildingObserver());
    }

    // Starts an agent whose PowerScheduleService is built with its delegate constructor around `run`
    // (the stand-in for shutdown.exe), so no real shutdown ever runs.
    public static async Task<AgentHost> StartWithPowerRunAsync(Func<string, int> run,
        IReadOnlyDictionary<string, string?>? environment = null)
    {
        PowerRun.Value = run;
        try
        {
            return await AgentHost.StartAsync(environment);
        }
        finally
        {
            PowerRun.Value = null;
        }
    }

    public static async Task<(HttpStatusCode Status, CommandResult Result)> SendAsync(
        AgentHost host, PairingBundle phone, CommandRequest command)
    {
        using var request = host.Authorized(HttpMethod.Post, "/api/v1/commands", phone.AccessToken);
        request.Content = JsonContent.Create(command);
        using var response = await host.Client.SendAsync(request);
        return (response.StatusCode, (await response.Content.ReadFromJsonAsync<CommandResult>())!);
    }

    public static bool OnPath(string program) => (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
        .Split(':').Any(directory => File.Exists(Path.Combine(directory, program)));

    // Polls the phone's telemetry until `ready` holds for it (fails after ten seconds).
    public static async Task<JsonElement> WaitForTelemetryAsync(AgentHost host, PairingBundle phone, Func<JsonElement, bool> ready)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            using var request = host.Authorized(HttpMethod.Get, "/api/v1/telemetry", phone.AccessToken);
            using var response = await host.Client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var telemetry = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            if (ready(telemetry)) return telemetry;
            Assert.True(DateTime.UtcNow < deadline, "Telemetry did not show the expected state in time.");
            await Task.Delay(200);
        }
    }

    private sealed class HostBuildingObserver : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "Microsoft.Extensions.Hosting") listener.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object?> value)
        {
            if (value.Key == "HostBuilding" && value.Value is IHostBuilder builder && PowerRun.Value is { } run)
                builder.ConfigureServices(services => services.AddSingleton(run));
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
