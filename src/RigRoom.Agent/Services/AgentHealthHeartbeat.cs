/*
 * Writes a small JSON health record to the state directory every four seconds while the agent
 * runs, marked not graceful. During a clean stop it rewrites the record as graceful. A later
 * process can read the record and use IsCrashRecoveryCandidate to judge whether the previous run
 * died recently. Boot service mode skips all writing.
 */
using System.Text.Json;

namespace RigRoom.Agent.Services;

// Detects a non-graceful process exit. A clean shutdown marks Graceful=true.
public sealed class AgentHealthHeartbeatService : BackgroundService
{
    public const string FileName = "agent-health.json";
    /// <summary>
    /// Web defaults give the file camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly AgentOptions _options;
    private readonly ILogger<AgentHealthHeartbeatService> _logger;
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;

    public AgentHealthHeartbeatService(AgentOptions options, ILogger<AgentHealthHeartbeatService> logger)
    {
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // In boot service mode nothing is written, so any older record is left as it was.
        if (_options.BootServiceMode) return;
        await WriteAsync(graceful: false, stoppingToken);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(4));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            await WriteAsync(graceful: false, stoppingToken);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop cancels ExecuteAsync first, so a periodic write cannot overwrite the
        // graceful record. The final write passes no token, so shutdown cannot cancel it.
        await base.StopAsync(cancellationToken);
        if (!_options.BootServiceMode)
        {
            await WriteAsync(graceful: true, CancellationToken.None);
        }
    }

    private async Task WriteAsync(bool graceful, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_options.StateDirectory, FileName);
        var temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(_options.StateDirectory);
            var state = new AgentHealthState(Environment.ProcessId, Environment.ProcessPath, _startedAt,
                DateTimeOffset.UtcNow, graceful);
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state, JsonOptions), cancellationToken);
            // Moving a complete temporary file into place keeps readers from seeing a half-written
            // record.
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            // These failures are only logged, and not while cancelling, so they don't stop the
            // service.
            if (!cancellationToken.IsCancellationRequested) _logger.LogDebug("Could not update RigRoom health heartbeat: {Message}", exception.Message);
        }
    }

    public static bool IsCrashRecoveryCandidate(AgentHealthState health, DateTimeOffset now)
    {
        var age = now - health.HeartbeatAt;
        // Twelve seconds is three missed four-second ticks. For example, a non-graceful record
        // last written 20 seconds ago qualifies, one 3 seconds old is too recent, and one 10
        // minutes old is too stale.
        return !health.Graceful && age >= TimeSpan.FromSeconds(12) && age <= TimeSpan.FromMinutes(5);
    }

    public sealed record AgentHealthState(int ProcessId, string? ExecutablePath, DateTimeOffset StartedAt,
        DateTimeOffset HeartbeatAt, bool Graceful);
}
