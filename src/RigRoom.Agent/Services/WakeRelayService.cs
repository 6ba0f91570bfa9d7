/*
 * Sends Wake-on-LAN magic packets for a MAC address given in a JSON argument. The packets leave
 * from this PC's preferred local address and go to the limited broadcast address and, when it is
 * known, the subnet's own broadcast address, on ports 9 and 7. Every failure comes back as a
 * failed CommandResult rather than an exception.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class WakeRelayService
{
    /// <summary>
    /// With web defaults, property names match without regard to case, so a JSON "mac" property
    /// fills Mac.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LocalAddressService _addresses;

    public WakeRelayService(LocalAddressService addresses)
    {
        _addresses = addresses;
    }

    public CommandResult Wake(string? argument)
    {
        if (string.IsNullOrWhiteSpace(argument) || argument.Length > 512)
            return Fail("켜려는 PC의 네트워크 정보를 확인할 수 없습니다.");
        WakeTarget? target;
        try { target = JsonSerializer.Deserialize<WakeTarget>(argument, JsonOptions); }
        catch (JsonException) { return Fail("켜려는 PC의 네트워크 정보가 올바르지 않습니다."); }
        if (string.IsNullOrWhiteSpace(target?.Mac))
            return Fail("켜려는 PC의 MAC 주소가 없습니다.");
        byte[] packet;
        try { packet = BuildMagicPacket(target.Mac); }
        catch (ArgumentException) { return Fail("켜려는 PC의 MAC 주소가 올바르지 않습니다."); }
        var preferred = _addresses.GetPreferredNetwork();
        if (preferred is null) return Fail("이 PC에서 사용할 로컬 네트워크를 찾지 못했습니다.");
        var targets = new HashSet<IPAddress> { IPAddress.Broadcast };
        if (preferred.BroadcastAddress is not null)
            targets.Add(preferred.BroadcastAddress);
        var sent = 0;
        try
        {
            // Binding to the preferred address with port 0 lets the OS pick the local port while
            // packets go out from that address.
            using var udp = new UdpClient(new IPEndPoint(preferred.Address, 0)) { EnableBroadcast = true };
            // Example: with two targets, each round sends 2 addresses × 2 ports = 4 packets, so 16
            // in total. With one target the total is 8.
            for (var repeat = 0; repeat < 4; repeat++)
            {
                foreach (var address in targets)
                    foreach (var port in new[] { 9, 7 })
                    {
                        udp.Send(packet, packet.Length, new IPEndPoint(address, port));
                        sent++;
                    }
                // The 40 ms pause comes only between rounds, not after the last one.
                if (repeat < 3) System.Threading.Thread.Sleep(40);
            }
        }
        catch (SocketException)
        {
            return Fail("이 PC가 로컬 네트워크로 켜기 신호를 보내지 못했습니다.");
        }
        return new CommandResult(true, $"같은 네트워크에서 컴퓨터 켜기 신호 {sent}개를 보냈습니다.");
    }

    public static byte[] BuildMagicPacket(string mac)
    {
        // Every character that is not a hex digit is dropped, so "00-11-22-aa-bb-cc" and
        // "0011.22aa.bbcc" both leave 12 digits.
        var clean = new string(mac.Where(Uri.IsHexDigit).ToArray());
        if (clean.Length != 12) throw new ArgumentException("Invalid MAC address", nameof(mac));
        var bytes = new byte[6];
        for (var index = 0; index < bytes.Length; index++)
            bytes[index] = Convert.ToByte(clean.Substring(index * 2, 2), 16);
        // The packet is 6 + 16 × 6 = 102 bytes, the layout that TryReadMagicMac checks for.
        var packet = new byte[6 + 16 * 6];
        Array.Fill(packet, (byte)0xff, 0, 6);
        for (var index = 6; index < packet.Length; index++)
            packet[index] = bytes[(index - 6) % bytes.Length];
        return packet;
    }

    private sealed record WakeTarget(string Mac);

    private static CommandResult Fail(string message) => new(false, message);
}
