/*
 * Runs a hidden background starter that keeps a relay WebSocket session open for each paired phone
 * client and answers only status and start commands for the main program. TryHandle routes the
 * starter and stop switches; Run holds a per-session singleton mutex and turns the named stop
 * event into cancellation, then runs RunAsync. RunAsync wakes every two seconds to reread
 * identity.json, start sessions for newly seen clients, and relaunch the main program with
 * --recovered when the health heartbeat shows a crash. Each session receives encrypted command
 * envelopes, sends a receipt before acting, then sends the final result.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using RigRoom.Core;
using RigRoom.Agent.Services;

namespace RigRoom.Desktop;

internal static class StarterAgent
{
    internal const string RunValueName = "RigRoomStarter";
    /// <summary>
    /// The Local\ prefix scopes these names to the current logon session; Run and SignalStop append
    /// a sanitized instance suffix so separate starters can coexist.
    /// </summary>
    private const string MutexName = @"Local\RigRoom.Starter.Singleton";
    private const string StopEventName = @"Local\RigRoom.Starter.Stop";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for envelopes,
    /// status payloads and the health file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The stop switch is checked first, so "--stop-starter" wins even if other arguments follow;
    /// true means the arguments were handled here, and for the starter switch Run blocks until a
    /// stop is requested.
    /// </summary>
    public static bool TryHandle(string[] args)
    {
        if (args.Length > 0 && string.Equals(args[0], "--stop-starter", StringComparison.OrdinalIgnoreCase))
        {
            SignalStop(args);
            return true;
        }

        if (args.Length == 0 || !string.Equals(args[0], "--starter-agent", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        Run(args);
        return true;
    }

    /// <summary>
    /// Launches a hidden copy of the current executable in starter mode without an instance suffix;
    /// if a starter is already running, the new process exits at the mutex check in Run, so
    /// repeated calls do not stack up starters.
    /// </summary>
    public static void EnsureRunning()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            return;
        }

        var stateDirectory = MainWindow.StateDirectory;
        Process.Start(new ProcessStartInfo
        {
            FileName = processPath,
            Arguments = $"--starter-agent --state-dir \"{stateDirectory}\" --target \"{processPath}\"",
            WorkingDirectory = Path.GetDirectoryName(processPath),
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    private static void Run(string[] args)
    {
        var suffix = SanitizeSuffix(ReadArgument(args, "--instance-suffix"));
        var mutexName = string.IsNullOrWhiteSpace(suffix) ? MutexName : $@"{MutexName}.{suffix}";
        var stopEventName = string.IsNullOrWhiteSpace(suffix) ? StopEventName : $@"{StopEventName}.{suffix}";
        // Creating the mutex with initial ownership reports isFirst as false when a starter with
        // the same name already exists in this session; that copy then returns.
        using var singleton = new Mutex(true, mutexName, out var isFirst);
        if (!isFirst)
        {
            return;
        }

        var stateDirectory = ReadArgument(args, "--state-dir") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RigRoom");
        var target = ReadArgument(args, "--target") ?? Environment.ProcessPath ??
            throw new InvalidOperationException("RigRoom 실행 파일을 찾을 수 없습니다.");
        using var stopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, stopEventName);
        using var terminationSource = new CancellationTokenSource();
        // The wait runs once with an infinite timeout; when SignalStop sets the auto-reset event,
        // the callback cancels the token that RunAsync and every session observe.
        var registration = ThreadPool.RegisterWaitForSingleObject(
            stopEvent, static (source, _) => ((CancellationTokenSource)source!).Cancel(), terminationSource, -1, true);
        try
        {
            RunAsync(stateDirectory, Path.GetFullPath(target), terminationSource.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (terminationSource.IsCancellationRequested)
        {
            // A stop was requested through the stop event.
        }
        finally
        {
            // Unregistering here happens before the using declarations dispose the event and token
            // source at method exit, so the callback cannot fire against disposed handles.
            registration.Unregister(null);
        }
    }

    private static async Task RunAsync(string stateDirectory, string target, CancellationToken cancellationToken)
    {
        // Sessions are keyed by client access token, so each paired client gets at most one live
        // session task at a time.
        var sessions = new Dictionary<string, Task>(StringComparer.Ordinal);
        // Starting from MinValue makes the first 30-second recovery check pass immediately.
        var lastRecoveryLaunch = DateTimeOffset.MinValue;
        using var recoveryPulse = new PeriodicTimer(TimeSpan.FromSeconds(2));
        do
        {
            // Completed or faulted session tasks are dropped, so the next pass over identity.json
            // starts a fresh session for any client still listed.
            foreach (var key in sessions.Where(static item => item.Value.IsCompleted).Select(static item => item.Key).ToArray())
            {
                sessions.Remove(key);
            }

            // The file is reread every tick, so newly paired clients are picked up within about
            // two seconds without a restart; a missing or unreadable file just skips this pass.
            var identity = LoadIdentity(Path.Combine(stateDirectory, "identity.json"));
            if (identity is not null)
            {
                foreach (var client in identity.Clients.Where(client => !sessions.ContainsKey(client.AccessToken)))
                {
                    sessions[client.AccessToken] = RunClientSessionAsync(identity.DeviceId, client, target, stateDirectory, cancellationToken);
                }
            }

            // Recovery launches are limited to one per 30 seconds; the loop still ticks every two
            // seconds.
            if (DateTimeOffset.UtcNow - lastRecoveryLaunch >= TimeSpan.FromSeconds(30) &&
                ShouldRecoverMainProgram(stateDirectory, target))
            {
                lastRecoveryLaunch = DateTimeOffset.UtcNow;
                StartRecoveredMain(target, stateDirectory);
            }
        }
        while (await recoveryPulse.WaitForNextTickAsync(cancellationToken));
    }

    /// <summary>
    /// Returns true only when the main program is not running, the target exists, and the heartbeat
    /// both belongs to this install and is judged a crash candidate. For a target
    /// C:\Apps\RigRoom\RigRoom.exe on Windows, a heartbeat path of
    /// C:\Apps\RigRoom\RigRoom.Agent.exe matches case-insensitively, while an empty path is
    /// accepted as-is. The optional now lets callers fix the clock.
    /// </summary>
    internal static bool ShouldRecoverMainProgram(string stateDirectory, string target, DateTimeOffset? now = null)
    {
        if (IsMainProgramRunning() || !File.Exists(target))
        {
            return false;
        }

        try
        {
            var healthPath = Path.Combine(stateDirectory, AgentHealthHeartbeatService.FileName);
            if (!File.Exists(healthPath))
            {
                // No heartbeat file means no evidence of a crash, so nothing is relaunched.
                return false;
            }

            var state = JsonSerializer.Deserialize<AgentHealthHeartbeatService.AgentHealthState>(
                File.ReadAllText(healthPath), JsonOptions);
            return state is not null &&
                (string.IsNullOrWhiteSpace(state.ExecutablePath) ||
                    // The heartbeat is written by the agent beside the target RigRoom.exe.
                    string.Equals(Path.GetFullPath(state.ExecutablePath), Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target))!, OperatingSystem.IsWindows() ? "RigRoom.Agent.exe" : "RigRoom.Agent"), StringComparison.OrdinalIgnoreCase)) &&
                AgentHealthHeartbeatService.IsCrashRecoveryCandidate(state, now ?? DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (
            exception is
                IOException or
                UnauthorizedAccessException or
                JsonException or
                ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The recovery event is logged only when Process.Start returns without throwing; a failed
    /// launch leaves no log entry and RunAsync retries after 30 seconds.
    /// </summary>
    private static void StartRecoveredMain(string target, string stateDirectory)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                Arguments = "--recovered",
                WorkingDirectory = Path.GetDirectoryName(target),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            AppendRecoveryEvent(stateDirectory, DateTimeOffset.UtcNow, "main-process-crash");
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The next supervisor cycle can retry.
        }
    }

    /// <summary>
    /// Each entry is a round-trip ("O") UTC timestamp, a tab and the reason. After appending, the
    /// file is rewritten with only its last 40 lines, so the 41st event drops the oldest.
    /// </summary>
    private static void AppendRecoveryEvent(string stateDirectory, DateTimeOffset occurredAt, string reason)
    {
        try
        {
            Directory.CreateDirectory(stateDirectory);
            var path = Path.Combine(stateDirectory, "recovery-events.log");
            File.AppendAllText(path, $"{occurredAt:O}\t{reason}{Environment.NewLine}");
            // ToArray finishes reading, and releases the lazy reader, before WriteAllLines reopens
            // the same file for writing.
            var retained = File.ReadLines(path).TakeLast(40).ToArray();
            File.WriteAllLines(path, retained);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Recovery event logging is diagnostic only and must not break recovery.
        }
    }

    /// <summary>
    /// Loops until cancellation, reconnecting after every ending. Network, IO and JSON failures
    /// raise the counter to at most 6; a clean end resets it. Delays run 1 s after a clean end or
    /// none yet, then 1.6, 2.56, 4.1 s, and 6 s from the fourth consecutive failure onward. Other
    /// exception types end the task, and RunAsync restarts the client on its next tick.
    /// </summary>
    private static async Task RunClientSessionAsync(
        string deviceId, PairedClient client, string target, string stateDirectory, CancellationToken cancellationToken)
    {
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await RunConnectedSessionAsync(deviceId, client, target, stateDirectory, cancellationToken);
                failures = 0;
            }
            catch (Exception exception) when (
                exception is WebSocketException or HttpRequestException or IOException or JsonException)
            {
                failures = Math.Min(failures + 1, 6);
            }

            // Back off between reconnect attempts, capped at six seconds.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(6, Math.Pow(1.6, failures))), cancellationToken);
        }
    }

    private static async Task RunConnectedSessionAsync(
        string deviceId, PairedClient client, string target, string stateDirectory, CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        // The linked source adds a six-second connect limit while still honoring the outer stop
        // token.
        using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(6));
            try
            {
                await socket.ConnectAsync(BuildDeviceUri(deviceId, client), connectTimeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A timeout is rethrown as WebSocketException so the session loop counts it as a
                // failure and backs off; a real stop keeps its OperationCanceledException and ends
                // the loop.
                throw new WebSocketException("Starter relay connection timed out.");
            }
        }
        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            var envelope = await ReceiveEnvelopeAsync(socket, cancellationToken);
            if (envelope is null)
            {
                // A close frame ends the session normally, which resets the failure count before
                // reconnecting.
                break;
            }
            if (!string.Equals(envelope.Type, "command", StringComparison.OrdinalIgnoreCase))
            {
                // Relay control messages and any other non-command types are ignored without
                // reply.
                continue;
            }

            var request = PayloadCrypto.Decrypt<CommandRequest>(envelope, client.EncryptionKey);
            var receivedAt = DateTimeOffset.UtcNow;
            var commandId = NormalizeCommandId(request.RequestId);
            // The receipt goes out before Execute runs, so the phone learns the command arrived
            // even if starting the program takes time.
            await SendAsync(socket, PayloadCrypto.Encrypt("commandReceipt", new CommandResult(
                true, "PC 백그라운드 감지기가 명령을 수신했습니다.", null, null, null, commandId, "received",
                receivedAt, null, null), client.EncryptionKey), cancellationToken);
            // Execute fills only outcome and message fields; the tracking fields are stamped here
            // so receipt and result share the same command id and received time.
            var result = Execute(request, target, stateDirectory);
            result = result with
            {
                CommandId = commandId,
                Stage = result.Accepted ? "executed" : "failed",
                ReceivedAt = receivedAt,
                CompletedAt = DateTimeOffset.UtcNow,
                ErrorCode = result.Accepted ? null : "starter-command-rejected"
            };
            await SendAsync(socket, PayloadCrypto.Encrypt("commandResult", result, client.EncryptionKey), cancellationToken);
        }
    }

    /// <summary>
    /// Only "starter-status" and "start-rigroom" are accepted, case-insensitively. Both inspect the
    /// install first and return the status as JSON; only the start command launches anything, and
    /// it reports success without launching when the main program is already running.
    /// </summary>
    private static CommandResult Execute(CommandRequest request, string target, string stateDirectory)
    {
        if (!string.Equals(request.Command, "starter-status", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.Command, "start-rigroom", StringComparison.OrdinalIgnoreCase))
        {
            return new CommandResult(false, "백그라운드 감지기에서 허용하지 않는 명령입니다.");
        }

        var status = InspectTarget(target, ReadRequestedVersion(request.Argument), stateDirectory);
        if (!status.Ready)
        {
            return new CommandResult(false, status.Message, JsonSerializer.Serialize(status, JsonOptions));
        }

        if (string.Equals(request.Command, "starter-status", StringComparison.OrdinalIgnoreCase))
        {
            return new CommandResult(true, "RigRoom을 실행할 수 있습니다.", JsonSerializer.Serialize(status, JsonOptions));
        }

        if (IsMainProgramRunning())
        {
            return new CommandResult(true, "RigRoom이 이미 실행 중입니다.", JsonSerializer.Serialize(status, JsonOptions));
        }

        try
        {
            // Unlike the recovery launch, this start is not hidden, because it is a user request
            // from the phone.
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                WorkingDirectory = Path.GetDirectoryName(target),
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new CommandResult(false, "RigRoom 프로그램을 켜지 못했습니다: " + exception.Message, JsonSerializer.Serialize(status, JsonOptions));
        }
        return new CommandResult(true, "RigRoom 프로그램을 켰습니다.", JsonSerializer.Serialize(status, JsonOptions));
    }

    private static StarterTargetStatus InspectTarget(string target, string? requestedVersion, string stateDirectory)
    {
        if (!File.Exists(target))
        {
            return BuildStatus(false, "missing", null, null, "설치된 RigRoom 프로그램을 찾을 수 없습니다. Windows에서 다시 설치해 주세요.", stateDirectory);
        }

        try
        {
            var executingVersion = typeof(StarterAgent).Assembly.GetName().Version;
            var starterVersion = executingVersion is null ? null
                : $"{executingVersion.Major}.{executingVersion.Minor}.{executingVersion.Build}";
            var versionInfo = FileVersionInfo.GetVersionInfo(target);
            var targetVersion = $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}";
            if (!ReleaseCompatibility.CanInteract(starterVersion, targetVersion))
            {
                return BuildStatus(false, "version-mismatch", starterVersion, targetVersion, "백그라운드 감지기와 설치된 RigRoom의 호환 버전이 다릅니다. 최신 설치 프로그램으로 다시 설치해 주세요.", stateDirectory);
            }

            if (!ReleaseCompatibility.CanInteract(requestedVersion, targetVersion))
            {
                return BuildStatus(false, "app-version-mismatch", requestedVersion, targetVersion,
                    "휴대폰 앱과 PC에 설치된 RigRoom의 첫 번째 또는 두 번째 버전 번호가 다릅니다. 호환되는 버전으로 업데이트해 주세요.", stateDirectory);
            }

            return BuildStatus(true, "ready", starterVersion, targetVersion, "RigRoom을 실행할 수 있습니다.", stateDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return BuildStatus(false, "unreadable", null, null, "RigRoom 설치 상태를 확인하지 못했습니다: " + exception.Message, stateDirectory);
        }
    }

    /// <summary>
    /// Every status, ready or not, carries the current main-program state, desktop session state
    /// and feature policy; PhoneConnectionsEnabled fills the record's MobileRemoteControlEnabled
    /// field by position.
    /// </summary>
    private static StarterTargetStatus BuildStatus(
        bool ready, string state, string? starterVersion, string? targetVersion, string message, string stateDirectory)
    {
        var policy = ReadFeaturePolicy(stateDirectory);
        return new StarterTargetStatus(ready, state, starterVersion, targetVersion, message,
            IsMainProgramRunning(), RemoteLogonService.ReadLocalDesktopState(),
            policy.RemotePowerEnabled, policy.PhoneConnectionsEnabled);
    }

    private static (bool RemotePowerEnabled, bool PhoneConnectionsEnabled) ReadFeaturePolicy(string stateDirectory)
    {
        try
        {
            var path = Path.Combine(stateDirectory, "feature-settings.json");
            if (!File.Exists(path))
            {
                // Without a settings file both features count as enabled.
                return new(true, true);
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return new(
                ReadBoolean(document.RootElement, nameof(AgentFeatureSettings.RemotePowerEnabled), true),
                ReadBoolean(document.RootElement, nameof(AgentFeatureSettings.PhoneConnectionsEnabled), true));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Fall back to enabled features when the settings cannot be read.
            return new(true, true);
        }
    }

    /// <summary>
    /// Names match case-insensitively and only JSON true or false literals count; a quoted "false"
    /// string or a missing property yields the fallback.
    /// </summary>
    private static bool ReadBoolean(JsonElement root, string name, bool fallback)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return property.Value.GetBoolean();
            }
        }

        return fallback;
    }

    /// <summary>
    /// The argument is expected to be a JSON object such as {"version":"1.2.3"}, giving "1.2.3";
    /// empty, missing or unparseable input gives null.
    /// </summary>
    private static string? ReadRequestedVersion(string? argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(argument);
            return document.RootElement.TryGetProperty("version", out var version)
                ? version.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record StarterTargetStatus(
        bool Ready,
        string State,
        string? StarterVersion,
        string? TargetVersion,
        string Message,
        bool MainProgramRunning,
        string WindowsSessionState,
        bool RemotePowerEnabled,
        bool MobileRemoteControlEnabled);

    /// <summary>
    /// The main program counts as running whenever a mutex with this name can be opened in the
    /// current session.
    /// </summary>
    private static bool IsMainProgramRunning()
    {
        try
        {
            using var mutex = Mutex.OpenExisting(@"Local\LORDARIO.RigRoom.SingleInstance.v1");
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    /// <summary>
    /// RIGROOM_RELAY_URL overrides the production relay. An https or wss base becomes wss and
    /// anything else ws; the path and query are replaced, and the access token travels only as the
    /// PayloadCrypto.Sha256Base64 result in the proof parameter.
    /// </summary>
    private static Uri BuildDeviceUri(string deviceId, PairedClient client)
    {
        var baseUri = new Uri(Environment.GetEnvironmentVariable("RIGROOM_RELAY_URL") ?? Agent.AgentOptions.ProductionRelayUrl, UriKind.Absolute);
        var builder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme is "https" or "wss" ? "wss" : "ws",
            Path = "/ws/device",
            Query = $"deviceId={Uri.EscapeDataString(deviceId)}&proof={Uri.EscapeDataString(PayloadCrypto.Sha256Base64(client.AccessToken))}&channel=starter"
        };
        return builder.Uri;
    }

    /// <summary>
    /// Frames are read in 64 KiB chunks until the end of message; a message whose total passes 256
    /// KiB throws, which the session loop counts as a failure. A close frame returns null.
    /// </summary>
    private static async Task<RemoteEnvelope?> ReceiveEnvelopeAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        using var memory = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            memory.Write(buffer, 0, result.Count);
            if (memory.Length > 256 * 1024)
            {
                throw new WebSocketException("Starter relay frame exceeded 256 KiB.");
            }
        }
        while (!result.EndOfMessage);

        using var document = JsonDocument.Parse(memory.ToArray());
        if (document.RootElement.TryGetProperty("relayControl", out _))
        {
            // Any message with a relayControl property becomes a placeholder "control" envelope,
            // which the caller skips as a non-command.
            return new RemoteEnvelope("control", "", "", "");
        }
        return JsonSerializer.Deserialize<RemoteEnvelope>(document.RootElement.GetRawText(), JsonOptions);
    }

    private static async Task SendAsync(ClientWebSocket socket, RemoteEnvelope envelope, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
        // Each envelope is sent as one complete text message.
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
    }

    /// <summary>
    /// Deserialized with default options rather than JsonOptions, so property names must match in
    /// case; missing or unreadable files return null.
    /// </summary>
    private static AgentIdentity? LoadIdentity(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AgentIdentity>(File.ReadAllText(path))
                : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same suffix rules as Run, so a stop with a given --instance-suffix reaches only the
    /// starter started with that suffix.
    /// </summary>
    private static void SignalStop(string[] args)
    {
        try
        {
            var suffix = SanitizeSuffix(ReadArgument(args, "--instance-suffix"));
            var eventName = string.IsNullOrWhiteSpace(suffix) ? StopEventName : $@"{StopEventName}.{suffix}";
            using var stopEvent = EventWaitHandle.OpenExisting(eventName);
            stopEvent.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // No previous starter instance is listening for the shutdown event.
        }
    }

    /// <summary>
    /// Scanning starts at index 1 because index 0 holds the mode switch, and a name in last
    /// position has no value. For ["--starter-agent", "--state-dir", "D:\s"], "--state-dir" returns
    /// "D:\s".
    /// </summary>
    private static string? ReadArgument(string[] args, string name)
    {
        for (var index = 1; index + 1 < args.Length; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps letters and digits only, at most 32, so "dev.box-2" becomes "devbox2" and cannot
    /// change the namespace or shape of the kernel object names.
    /// </summary>
    private static string SanitizeSuffix(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsLetterOrDigit).Take(32).ToArray());

    /// <summary>
    /// Ids up to 80 characters of letters, digits, '-' and '_' are kept; anything else, including
    /// empty, is replaced by a 32-character hex GUID, so "job 1" gets a new id.
    /// </summary>
    private static string NormalizeCommandId(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Length > 80 ||
        value.Any(static character => !char.IsLetterOrDigit(character) && character is not '-' and not '_')
            ? Guid.NewGuid().ToString("N")
            : value;
}
