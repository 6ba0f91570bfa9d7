using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace RigRoom.Agent.Services;

// Asks the home router (the preferred network's gateway) over UPnP for its model and public address,
// so the phone can wake this PC from outside through a router that sends Wake-on-LAN itself.
public sealed class RouterWakeDiscovery : BackgroundService
{
    private const string WanIpConnection = "urn:schemas-upnp-org:service:WANIPConnection:1";
    private static readonly string[] NativeWakeVendors = ["ipTIME", "EFM Networks"];
    private readonly LocalAddressService _addresses;
    private readonly ILogger<RouterWakeDiscovery> _logger;
    private RouterWakeInfo _current = RouterWakeInfo.Empty;

    public RouterWakeDiscovery(LocalAddressService addresses, ILogger<RouterWakeDiscovery> logger)
    {
        _addresses = addresses;
        _logger = logger;
    }

    public RouterWakeInfo Current => Volatile.Read(ref _current);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Volatile.Write(ref _current, await DiscoverAsync(stoppingToken));
            }
            catch (Exception exception) when (exception is SocketException or HttpRequestException or IOException
                or System.Xml.XmlException or UriFormatException or TaskCanceledException && !stoppingToken.IsCancellationRequested)
            {
                _logger.LogDebug("Router discovery failed: {Message}", exception.Message);
                Volatile.Write(ref _current, RouterWakeInfo.Empty);
            }
            await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
        }
    }

    private async Task<RouterWakeInfo> DiscoverAsync(CancellationToken cancellationToken)
    {
        var network = _addresses.GetPreferredNetwork();
        if (network?.GatewayAddress is not { } gateway) return RouterWakeInfo.Empty;
        var location = await SearchAsync(network.Address, gateway, cancellationToken);
        if (location is null) return RouterWakeInfo.Empty with { GatewayAddress = gateway.ToString() };

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        var description = XDocument.Parse(await http.GetStringAsync(location, cancellationToken));
        var device = description.Descendants().FirstOrDefault(element => element.Name.LocalName == "device");
        var manufacturer = Child(device, "manufacturer");
        var model = string.Join(" ", new[] { manufacturer, Child(device, "modelName") }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var service = description.Descendants()
            .Where(element => element.Name.LocalName == "service")
            .FirstOrDefault(element => Child(element, "serviceType") is { } type &&
                (type.StartsWith("urn:schemas-upnp-org:service:WANIPConnection:", StringComparison.Ordinal) ||
                 type.StartsWith("urn:schemas-upnp-org:service:WANPPPConnection:", StringComparison.Ordinal)));
        string? publicAddress = null;
        if (Child(service, "controlURL") is { } control)
        {
            publicAddress = await ReadExternalAddressAsync(http, new Uri(location, control), Child(service, "serviceType") ?? WanIpConnection, cancellationToken);
        }

        var supportsNativeWake = NativeWakeVendors.Any(vendor => model.Contains(vendor, StringComparison.OrdinalIgnoreCase));
        return new RouterWakeInfo(gateway.ToString(), string.IsNullOrWhiteSpace(model) ? null : model, publicAddress, supportsNativeWake);
    }

    // SSDP M-SEARCH on the preferred interface; only the gateway's answer counts.
    private static async Task<Uri?> SearchAsync(IPAddress localAddress, IPAddress gateway, CancellationToken cancellationToken)
    {
        using var udp = new UdpClient(new IPEndPoint(localAddress, 0));
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddress.GetAddressBytes());
        var request = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\n" +
            "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        await udp.SendAsync(request, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900), cancellationToken);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            while (true)
            {
                var response = await udp.ReceiveAsync(timeout.Token);
                if (!response.RemoteEndPoint.Address.Equals(gateway)) continue;
                foreach (var line in Encoding.ASCII.GetString(response.Buffer).Split("\r\n"))
                {
                    if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase) &&
                        Uri.TryCreate(line["LOCATION:".Length..].Trim(), UriKind.Absolute, out var location))
                        return location;
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private static async Task<string?> ReadExternalAddressAsync(HttpClient http, Uri control, string serviceType, CancellationToken cancellationToken)
    {
        var body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                   "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
                   $"<u:GetExternalIPAddress xmlns:u=\"{serviceType}\"/></s:Body></s:Envelope>";
        using var request = new HttpRequestMessage(HttpMethod.Post, control)
        {
            Content = new StringContent(body, Encoding.UTF8, "text/xml")
        };
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{serviceType}#GetExternalIPAddress\"");
        using var response = await http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode) return null;
        var value = Child(XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken)).Root, "NewExternalIPAddress", deep: true);
        return IPAddress.TryParse(value, out var address) ? address.ToString() : null;
    }

    private static string? Child(XElement? element, string name, bool deep = false)
    {
        var children = deep ? element?.Descendants() : element?.Elements();
        return children?.FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim();
    }
}
