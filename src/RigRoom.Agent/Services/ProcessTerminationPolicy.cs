/*
 * Decides whether a process may be ended remotely. The process must have an ID above 4, must not
 * be this agent, must run in the agent's own session, and must not carry a listed name.
 * CanTerminate also requires the ID to appear, marked terminable and under the same name, in the
 * process list handed to it.
 */
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public static class ProcessTerminationPolicy
{
    /// <summary>
    /// Names are matched without an extension and ignoring case.
    /// </summary>
    private static readonly HashSet<string> ProtectedProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
        "svchost", "dwm", "explorer", "sihost", "fontdrvhost", "audiodg", "taskhostw",
        "ctfmon", "RuntimeBroker", "ShellExperienceHost", "StartMenuExperienceHost",
        "SecurityHealthService", "Memory Compression", "RigRoom"
    };

    public static bool IsSafeCandidate(int processId, string processName, int processSessionId,
        int currentProcessId, int currentSessionId)
        => processId > 4 && processId != currentProcessId &&
           processSessionId == currentSessionId && !ProtectedProcesses.Contains(processName);

    /// <summary>
    /// The live name and session are checked again, so a process whose current name differs from
    /// the listed entry is refused even when its ID matches.
    /// </summary>
    public static bool CanTerminate(int requestedId, string actualName, int actualSessionId,
        int currentProcessId, int currentSessionId, IReadOnlyList<ProcessMetric> visibleProcesses)
        => IsSafeCandidate(requestedId, actualName, actualSessionId,
               currentProcessId, currentSessionId) &&
           visibleProcesses.Any(item => item.Id == requestedId && item.CanTerminate &&
               string.Equals(item.Name, actualName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Compares fully resolved paths ignoring case, so "C:\Apps\..\Apps\a.exe" equals
    /// "c:\apps\a.exe". Blank or unresolvable paths give false.
    /// </summary>
    public static bool IsSameExecutable(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
        try
        {
            return string.Equals(
                Path.GetFullPath(first),
                Path.GetFullPath(second),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
