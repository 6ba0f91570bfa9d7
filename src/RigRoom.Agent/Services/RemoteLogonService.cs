using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

// Keeps the Windows console session state (locked, unlocked, signed-out) for telemetry and hands a
// password from the phone to the RigRoom Windows sign-in component (credential provider) over a local pipe.
// Also compiled into the desktop (net48), which reads ReadLocalDesktopState().
public sealed class RemoteLogonService : BackgroundService
{
    public const string SignInPipeName = "RigRoom.SignIn";
    public const string Unsupported = "unsupported";
    public const string Locked = "locked";
    public const string Unlocked = "unlocked";
    public const string SignedOut = "signed-out";
    private readonly AgentOptions _options;
    private volatile string _state = ReadLocalDesktopState();

    public RemoteLogonService(AgentOptions options)
    {
        _options = options;
    }

    public WindowsSessionMetric ReadSession()
    {
        var state = _state;
        var available = OperatingSystem.IsWindows() && state is Locked or SignedOut && SignInComponentAvailable();
        return new WindowsSessionMetric(state, available, _options.WindowsAccount);
    }

    public CommandResult SignIn(string? password)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new CommandResult(false, "Remote sign-in is available only on Windows.");
        }
        if (string.IsNullOrEmpty(password))
        {
            return new CommandResult(false, "Enter the Windows password.");
        }
        if (ReadLocalDesktopState() == Unlocked)
        {
            return new CommandResult(false, "Windows is already signed in.");
        }

        try
        {
            using var pipe = new NamedPipeClientStream(".", SignInPipeName, PipeDirection.InOut);
            pipe.Connect(3000);
            // The sign-in component runs as SYSTEM: a pipe of that name that another process made first gets no password.
            if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
                || !(owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
            {
                return new CommandResult(false, "The RigRoom sign-in component is not available: the pipe is not owned by Windows.");
            }
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            writer.WriteLine(JsonSerializer.Serialize(new { account = _options.WindowsAccount, password }));
            var reply = reader.ReadLine();
            return string.Equals(reply, "ok", StringComparison.OrdinalIgnoreCase)
                ? new CommandResult(true, "The password was passed to the Windows sign-in screen.")
                : new CommandResult(false, string.IsNullOrWhiteSpace(reply) ? "Windows sign-in was not accepted." : reply!);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return new CommandResult(false, "The RigRoom sign-in component is not available: " + exception.Message);
        }
    }

    public static string ReadLocalDesktopState()
    {
        if (!OperatingSystem.IsWindows()) return Unsupported;
        try
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == uint.MaxValue) return SignedOut;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsSessionInfoEx, out var buffer, out _) || buffer == IntPtr.Zero)
            {
                return Unsupported;
            }

            try
            {
                // WTSINFOEXW: Level, then WTSINFOEX_LEVEL1_W at offset 8 (SessionId, SessionState, SessionFlags, WinStationName[33], UserName[21]).
                var flags = Marshal.ReadInt32(buffer, 16);
                var userName = Marshal.PtrToStringUni(buffer + 86);
                if (string.IsNullOrEmpty(userName)) return SignedOut;
                return flags == WtsSessionStateLock ? Locked : Unlocked;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return Unsupported;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows()) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            _state = ReadLocalDesktopState();
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private static bool SignInComponentAvailable()
    {
        try
        {
            return File.Exists(@"\\.\pipe\" + SignInPipeName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private const int WtsSessionInfoEx = 25;
    private const int WtsSessionStateLock = 0;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
