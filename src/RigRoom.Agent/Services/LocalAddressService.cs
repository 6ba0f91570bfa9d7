using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RigRoom.Agent.Services;

// The LAN address the phone reaches this PC on, and the adapters a wake packet can switch it on through.
public sealed class LocalAddressService
{
    public PreferredNetwork? GetPreferredNetwork()
    {
        return ReadInterfaces()
            .Select(network => (Network: network, Properties: TryGetProperties(network)))
            .Where(item => item.Properties is not null)
            .Select(item =>
            {
                var unicast = item.Properties!.UnicastAddresses.FirstOrDefault(address =>
                    address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address));
                var gateway = item.Properties.GatewayAddresses
                    .Select(address => address.Address)
                    .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any));
                return unicast is null
                    ? null
                    : new PreferredNetwork(item.Network, unicast.Address, Broadcast(unicast.Address, unicast.IPv4Mask), gateway);
            })
            .Where(network => network is not null)
            .OrderByDescending(network => network!.GatewayAddress is not null)
            .ThenBy(network => Rank(network!.Network.NetworkInterfaceType))
            .FirstOrDefault();
    }

    public string GetPreferredUrl(int port)
    {
        var address = GetPreferredNetwork()?.Address ?? IPAddress.Loopback;
        return $"http://{address}:{port}";
    }

    public IReadOnlyList<string> GetWakeMacAddresses()
    {
        var preferred = GetPreferredNetwork()?.Network.Id;
        return ReadInterfaces(includeDown: true)
            .Where(network => Rank(network.NetworkInterfaceType) < 2)
            .OrderByDescending(network => network.Id == preferred)
            .ThenBy(network => Rank(network.NetworkInterfaceType))
            .Select(network => network.GetPhysicalAddress().GetAddressBytes())
            .Where(mac => mac.Length == 6 && mac.Any(value => value != 0))
            .Select(mac => string.Join(":", mac.Select(value => value.ToString("X2"))))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IEnumerable<NetworkInterface> ReadInterfaces(bool includeDown = false)
    {
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            return [];
        }

        return interfaces.Where(network =>
            (includeDown || network.OperationalStatus == OperationalStatus.Up) &&
            network.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));
    }

    private static IPInterfaceProperties? TryGetProperties(NetworkInterface network)
    {
        try
        {
            return network.GetIPProperties();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    // Wired adapters first, then wireless, then the rest.
    private static int Rank(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit => 0,
        NetworkInterfaceType.Wireless80211 => 1,
        _ => 2
    };

    private static IPAddress? Broadcast(IPAddress address, IPAddress? mask)
    {
        if (mask is null || mask.Equals(IPAddress.Any)) return null;
        var bytes = address.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        if (bytes.Length != 4 || maskBytes.Length != 4) return null;
        for (var index = 0; index < 4; index++) bytes[index] |= (byte)~maskBytes[index];
        return new IPAddress(bytes);
    }
}
