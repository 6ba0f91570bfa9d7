using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RigRoom.Desktop.Tests;

/// <summary>The stand-in servers of stubs/Servers (relay, release feed, accounts) over plain HTTP on a loopback port.</summary>
internal sealed class StandIns : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
    private readonly Process _servers;

    public StandIns(int port, params string[] options)
    {
        Port = port;
        var servers = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "RigRoom.Desktop.Tests"), Path.Combine("stubs", "Servers")).Replace("net48", "net10.0");
        _servers = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(servers, "RigRoom.Servers.dll")}\" --http-port {port} --https-port 0 {string.Join(" ", options.Select(option => $"\"{option}\""))}") { UseShellExecute = false })!;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Client.GetStringAsync(ApplicationUpdater.ManifestUrl).GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public int Port { get; }

    /// <summary>A client that sends what it addresses to the .example servers to these stand-ins instead.</summary>
    public HttpClient Client => new(new ToListener(Port)) { Timeout = TimeSpan.FromSeconds(20) };

    public void Dispose()
    {
        _servers.Kill();
        _servers.WaitForExit();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>Sends what a client addresses to https://*.example to the listener on the loopback port instead.</summary>
internal sealed class ToListener(int port) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.RequestUri = new Uri($"http://127.0.0.1:{port}{request.RequestUri!.PathAndQuery}");
        return base.SendAsync(request, cancellationToken);
    }
}
