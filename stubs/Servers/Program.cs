// Stand-in for the three outside servers the RigRoom code names, in one ASP.NET Core process:
// the relay (rigroom-relay.example, relay.example: Relay.cs), the release feed (release-feed.example: ReleaseFeed.cs)
// and the LORDARIO account server (accounts.example: Accounts.cs). HTTPS on 127.0.0.1:443 with the certificate
// stubs/trust.sh makes, and plain HTTP on a loopback port given with --http-port. See README "Stand-in servers".
using System.Net;
using System.Security.Cryptography.X509Certificates;
using RigRoom.Servers;

const string usage = """
    usage: RigRoom.Servers [--http-port PORT] [--https-port PORT (443; 0 = none)]
                           [--cert server.crt --key server.key (/var/lib/rigroom-stubs)]
                           [--setup RigRoom-Setup.exe [--release-version 0.1.0] [--release-build 2026121001]]
    """;

int? httpPort = null;
var httpsPort = 443;
var certPath = "/var/lib/rigroom-stubs/server.crt";
var keyPath = "/var/lib/rigroom-stubs/server.key";
string? setupPath = null;
string? releaseVersion = null;
long? releaseBuild = null;
try
{
    for (var index = 0; index < args.Length; index++)
    {
        var value = index + 1 < args.Length ? args[index + 1] : throw new ArgumentException(args[index] + " needs a value.");
        switch (args[index++])
        {
            case "--http-port": httpPort = int.Parse(value); break;
            case "--https-port": httpsPort = int.Parse(value); break;
            case "--cert": certPath = value; break;
            case "--key": keyPath = value; break;
            case "--setup": setupPath = Path.GetFullPath(value); break;
            case "--release-version": releaseVersion = value; break;
            case "--release-build": releaseBuild = long.Parse(value); break;
            default: throw new ArgumentException("Unknown option " + args[index - 1] + ".");
        }
    }
}
catch (Exception error) when (error is ArgumentException or FormatException or OverflowException)
{
    Console.Error.WriteLine(error.Message);
    Console.Error.WriteLine(usage);
    return 2;
}

if (httpPort is null && httpsPort == 0)
{
    Console.Error.WriteLine("Nothing to listen on: give --http-port or keep HTTPS.");
    return 2;
}
if (setupPath is not null && !File.Exists(setupPath))
{
    Console.Error.WriteLine("The setup file " + setupPath + " does not exist.");
    return 2;
}

X509Certificate2? certificate = null;
if (httpsPort > 0)
{
    if (!File.Exists(certPath) || !File.Exists(keyPath))
    {
        Console.Error.WriteLine($"No certificate at {certPath} / {keyPath}: run `sudo bash stubs/trust.sh` first, or give --https-port 0.");
        return 1;
    }
    certificate = X509Certificate2.CreateFromPemFile(certPath, keyPath);
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    if (httpPort is { } port) kestrel.Listen(IPAddress.Loopback, port);
    if (certificate is not null) kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
});

var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
new Relay().Map(app);
new ReleaseFeed(setupPath, releaseVersion, releaseBuild).Map(app);
new Accounts().Map(app);
app.Run();
return 0;
