/*
 * Builds the agent's runtime settings, either from property defaults or from RIGROOM_* environment
 * variables through FromEnvironment. When no usable port variable is set, FromEnvironment chooses
 * a port by test-binding candidates starting at 42800. The state and file-transfer directories
 * default to a RigRoom folder under local application data and under Documents.
 */
namespace RigRoom.Agent;

public sealed class AgentOptions
{
    public const string ProductionRelayUrl = "https://rigroom-relay.example";
    public string DeviceName { get; init; } = Environment.MachineName;
    public int Port { get; init; } = 42800;
    public string? RelayUrl { get; init; }
    public bool PowerCommandsEnabled { get; init; }
    public bool BootServiceMode { get; init; }
    public string? WindowsAccount { get; init; }
    public TimeSpan PairingLifetime { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// DoNotVerify returns the folder path without checking whether it exists, so callers must
    /// create the RigRoom directory themselves.
    /// </summary>
    public string StateDirectory { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RigRoom");
    public string FileTransferDirectory { get; init; } = DefaultFileTransferDirectory;

    public static string DefaultFileTransferDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "RigRoom");

    /// <summary>
    /// Unlike the property defaults, unset variables here enable power commands and set RelayUrl to
    /// the production relay. Only the exact text "false" in any case turns power commands off.
    /// BootServiceMode turns on only for "true" in any case. A non-numeric port such as "abc" falls
    /// back to probing for a free port.
    /// </summary>
    public static AgentOptions FromEnvironment() =>
        new()
        {
            DeviceName = Environment.GetEnvironmentVariable("RIGROOM_DEVICE_NAME") ?? Environment.MachineName,
            Port = int.TryParse(Environment.GetEnvironmentVariable("RIGROOM_AGENT_PORT"), out var port)
                ? port
                : FindAvailablePort(42800),
            RelayUrl = Environment.GetEnvironmentVariable("RIGROOM_RELAY_URL") ?? ProductionRelayUrl,
            PowerCommandsEnabled = !string.Equals(
                Environment.GetEnvironmentVariable("RIGROOM_ALLOW_POWER_COMMANDS"),
                "false",
                StringComparison.OrdinalIgnoreCase),
            BootServiceMode = string.Equals(
                Environment.GetEnvironmentVariable("RIGROOM_BOOT_SERVICE"),
                "true",
                StringComparison.OrdinalIgnoreCase),
            WindowsAccount = Environment.GetEnvironmentVariable("RIGROOM_WINDOWS_ACCOUNT"),
            StateDirectory = Environment.GetEnvironmentVariable("RIGROOM_STATE_DIR") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RigRoom"),
            FileTransferDirectory = Environment.GetEnvironmentVariable("RIGROOM_FILE_TRANSFER_DIR") ??
                DefaultFileTransferDirectory
        };

    private static int FindAvailablePort(int preferredPort)
    {
        // The bound is inclusive, so 21 ports are tried, for example 42800 through 42820.
        for (var port = preferredPort; port <= preferredPort + 20; port++)
        {
            System.Net.Sockets.TcpListener? probe = null;
            try
            {
                probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port)
                {
                    ExclusiveAddressUse = true
                };
                probe.Start();
                return port;
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
            finally
            {
                // Stopping the probe releases the port so the agent's real listener can bind it
                // after the port is returned.
                probe?.Stop();
            }
        }

        throw new InvalidOperationException("RigRoom could not find an available connection port between 42800 and 42820.");
    }
}
