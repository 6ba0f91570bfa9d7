using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using RigRoom.Agent.Services;
using RigRoom.Core;

namespace RigRoom.Tests;

[CollectionDefinition(nameof(CommandWakeTests), DisableParallelization = true)]
public sealed class CommandWakeCollection;

// A second host on a veth link made with `ip netns` inside the test run's own `unshare -n` (addresses 192.0.2.0/24).
// Run alone: while the link exists every agent in this process has a LAN.
[Collection(nameof(CommandWakeTests))]
public sealed class CommandWakeTests
{
    [NetnsFact]
    public async Task ProbeCountsAPacketFromAnotherHostAndWakeBroadcastsOne()
    {
        using var lan = TestLan.Create();
        await using var host = await AgentHost.StartAsync();
        var phone = await host.PairAsync();
        var probe = JsonSerializer.Serialize(new { id = "probe-1" });

        var (status, _) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("wake-probe-start", Argument: probe));
        Assert.Equal(HttpStatusCode.OK, status);
        lan.SendFromPeer(WakeRelayService.BuildMagicPacket("02:00:5E:10:00:01"), new IPEndPoint(TestLan.Broadcast, 9));

        var seen = await WaitForProbeAsync(host, phone, probe);
        Assert.True(seen.GetProperty("packetReceived").GetBoolean());
        Assert.Equal(["02:00:5E:10:00:01"], seen.GetProperty("macs").EnumerateArray().Select(item => item.GetString()));

        // wake broadcasts on the veth link; Linux also hands broadcasts to local listeners, so the probe sees them.
        probe = JsonSerializer.Serialize(new { id = "probe-2" });
        await CommandTestKit.SendAsync(host, phone, new CommandRequest("wake-probe-start", Argument: probe));
        var (wakeStatus, result) = await CommandTestKit.SendAsync(host, phone,
            new CommandRequest("wake", Argument: JsonSerializer.Serialize(new { mac = "02-00-5e-10-00-02" })));

        Assert.Equal(HttpStatusCode.OK, wakeStatus);
        seen = await WaitForProbeAsync(host, phone, probe);
        Assert.Equal(["02:00:5E:10:00:02"], seen.GetProperty("macs").EnumerateArray().Select(item => item.GetString()));
    }

    private static async Task<JsonElement> WaitForProbeAsync(AgentHost host, PairingBundle phone, string probe)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            var (status, result) = await CommandTestKit.SendAsync(host, phone, new CommandRequest("wake-probe-status", Argument: probe));
            Assert.Equal(HttpStatusCode.OK, status);
            var body = JsonDocument.Parse(result.Payload!).RootElement;
            if (body.GetProperty("packets").GetInt32() > 0 || DateTime.UtcNow > deadline) return body;
            await Task.Delay(100);
        }
    }

    // The peer namespace and the veth link share one name: rr + 8 hex digits (the peer end adds "p").
    private sealed class TestLan(string name) : IDisposable
    {
        public static readonly IPAddress Broadcast = IPAddress.Parse("192.0.2.255");

        public static TestLan Create()
        {
            var lan = new TestLan("rr" + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                Ip($"netns add {lan.Name}", $"link add {lan.Name} type veth peer name {lan.Name}p netns {lan.Name}",
                    $"addr add 192.0.2.1/24 broadcast + dev {lan.Name}", $"link set {lan.Name} up",
                    $"-n {lan.Name} addr add 192.0.2.2/24 broadcast + dev {lan.Name}p", $"-n {lan.Name} link set {lan.Name}p up");
            }
            catch
            {
                lan.Dispose();
                throw;
            }
            return lan;
        }

        private string Name => name;

        // One UDP datagram from inside the peer namespace, on a thread joined to it with setns.
        public void SendFromPeer(byte[] packet, IPEndPoint target)
        {
            Exception? failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using var handle = File.OpenHandle($"/run/netns/{name}");
                    if (SetNamespace((int)handle.DangerousGetHandle(), 0x40000000) != 0)
                        throw new IOException($"setns failed: {Marshal.GetLastPInvokeError()}");
                    using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
                    udp.Send(packet, packet.Length, target);
                }
                catch (Exception exception) { failure = exception; }
            });
            thread.Start();
            thread.Join();
            if (failure is not null) throw failure;
        }

        public void Dispose()
        {
            try { Ip($"link del {name}"); } catch (InvalidOperationException) { }
            try { Ip($"netns del {name}"); } catch (InvalidOperationException) { }
        }

        private static void Ip(params string[] commands)
        {
            foreach (var arguments in commands)
            {
                using var process = Process.Start(new ProcessStartInfo("ip", arguments) { RedirectStandardError = true })!;
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException($"ip {arguments}: {error}");
            }
        }

        [DllImport("libc", EntryPoint = "setns", SetLastError = true)]
        private static extern int SetNamespace(int descriptor, int type);
    }

    // Only as root inside a loopback-only namespace (the README's `unshare -n`): the link never touches the real network.
    private sealed class NetnsFactAttribute : FactAttribute
    {
        public NetnsFactAttribute()
        {
            if (Environment.UserName != "root" || !CommandTestKit.OnPath("ip"))
                Skip = "Needs root and ip netns.";
            else if (NetworkInterface.GetAllNetworkInterfaces().Any(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                Skip = "Runs only inside a loopback-only network namespace (unshare -n).";
        }
    }
}
