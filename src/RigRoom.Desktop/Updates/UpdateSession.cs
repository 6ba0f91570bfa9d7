/*
 * Carries out a self-update handshake between the running application, an installer process and
 * the relaunched build, using a result file in a per-product cache folder plus ".ready" and
 * ".running" marker files beside it. The installer parses its arguments with ParseRequest, and
 * ApplyAsync stages and backs up files, writes ".ready", waits for the requester to exit, swaps
 * the files in, writes a success receipt and launches the new build with "--update-result". The
 * running application polls for ".ready" or a failure receipt in WaitForInstallerReadyAsync.
 * ConfirmAppStarted checks the receipt and writes ".running" with its process id, which
 * WaitForRelaunchAsync waits for. Any failure rolls the swapped files back in reverse order,
 * writes a failure receipt and may restart the installed program.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Lordario.Updates;

internal static partial class UpdateSession
{
    /// <summary>
    /// Serialized as JSON into the result file. ConfirmAppStarted accepts it only when Success is
    /// true and both build numbers equal the running build.
    /// </summary>
    internal sealed record Receipt(
        bool Success,
        long ExpectedBuild,
        long ActualBuild,
        string? Error);

    /// <summary>
    /// ParentId stays 0 when the arguments name no requester process, and ValidateParent and
    /// WaitForParentExitAsync then skip their checks.
    /// </summary>
    internal sealed record Request(
        string Language,
        string? Directory,
        long ExpectedBuild,
        int ParentId,
        string ResultPath);

    /// <summary>
    /// With includesDirectory set, the long form is six arguments: flag, language, directory,
    /// build, parent id, result path. The short form is just flag, language and directory; without
    /// a directory, every later index shifts down by one.
    /// </summary>
    internal static Request ParseRequest(
        string product,
        string[] args,
        long setupBuild,
        bool includesDirectory)
    {
        int offset = includesDirectory ? 1 : 0;
        // A setup whose AssemblyBuild came out as 0 is refused here, before the argument shape is
        // even checked.
        if (setupBuild <= 0 ||
            (args.Length != (2 + offset) && args.Length != (5 + offset)) ||
            !string.Equals(
                args[0],
                "--silent-update",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Invalid silent update arguments.");
        }

        int parentId = 0;
        string resultPath;
        if (args.Length == 5 + offset)
        {
            // NumberStyles.None rejects signs, spaces and separators, so "-5" or " 12" fail. The
            // build must equal this setup's own build, and the parent id must be positive.
            if (!long.TryParse(
                    args[2 + offset],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out long requestedBuild)
                || requestedBuild != setupBuild
                || !int.TryParse(
                    args[3 + offset],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out parentId)
                || parentId <= 0)
            {
                throw new InvalidDataException(
                    "The requested update build or process is invalid.");
            }
            resultPath = ValidateResultPath(product, args[4 + offset]);
        }
        else
        {
            // In the short form no result path is passed, so a fresh one is created and nobody is
            // waiting on it.
            resultPath = CreateResultPath(product, setupBuild);
        }

        return new Request(
            args[1],
            includesDirectory ? args[2] : null,
            setupBuild,
            parentId,
            resultPath);
    }

    /// <summary>
    /// Takes the segment after the first '+' of the informational version and removes its dots. For
    /// example "1.0.0+12.34" gives "1234", which is 1234. A version with no '+', or with non-digits
    /// in that segment, gives 0.
    /// </summary>
    internal static long AssemblyBuild(Assembly assembly)
    {
        string? version = assembly.GetCustomAttribute<
            AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')
            .ElementAtOrDefault(1)?
            .Replace(".", "");
        return long.TryParse(
            version,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out long build)
                ? build
                : 0;
    }

    /// <summary>
    /// The build number and a random GUID in the file name keep separate update attempts from
    /// sharing a result file.
    /// </summary>
    internal static string CreateResultPath(string product, long build)
    {
        string directory = CacheDirectory(product);
        Directory.CreateDirectory(directory);
        return Path.Combine(
            directory,
            $"update-result-{build}-{Guid.NewGuid():N}.json");
    }

    /// <summary>
    /// Accepts a path only if its immediate folder is the cache directory (so subfolders fail), its
    /// name starts with "update-result-" (case-sensitive) and its extension is ".json". It returns
    /// the normalized full path.
    /// </summary>
    internal static string ValidateResultPath(string product, string path)
    {
        string full = Path.GetFullPath(path);
        if (!string.Equals(
                Path.GetDirectoryName(full),
                CacheDirectory(product),
                StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(full).StartsWith(
                "update-result-",
                StringComparison.Ordinal) ||
            !string.Equals(
                Path.GetExtension(full),
                ".json",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Invalid update result location.");
        }
        return full;
    }

    /// <summary>
    /// Resolved to a full path so that the case-insensitive directory comparison in
    /// ValidateResultPath compares like with like.
    /// </summary>
    private static string CacheDirectory(string product) =>
        Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LORDARIO",
            product,
            "Updates"));

    /// <summary>
    /// Polls every 200 ms for up to two minutes. A failure receipt is checked before ".ready", so
    /// if both exist the failure wins. A success receipt or a null deserialization just keeps
    /// polling.
    /// </summary>
    internal static async Task WaitForInstallerReadyAsync(
        string product,
        string resultPath)
    {
        resultPath = ValidateResultPath(product, resultPath);
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(resultPath))
            {
                string json = await File.ReadAllTextAsync(resultPath);
                Receipt? receipt =
                    JsonSerializer.Deserialize<Receipt>(json);
                if (receipt is not null && !receipt.Success)
                    throw new IOException(
                        receipt.Error
                        ?? "Update preparation failed.");
            }
            if (File.Exists(resultPath + ".ready")) return;
            await Task.Delay(200);
        }
        throw new IOException(
            "The installer did not become ready. The current "
            + "application has been kept running.");
    }

    /// <summary>
    /// Returns false when "--update-result" is missing or is the last argument. It also returns
    /// false for a receipt that failed or that names a different build. A currentBuild of 0 never
    /// confirms.
    /// </summary>
    internal static bool ConfirmAppStarted(
        string product,
        string[] args,
        long currentBuild)
    {
        int index = Array.IndexOf(args, "--update-result");
        if (index < 0 || index + 1 >= args.Length) return false;
        try
        {
            string path = ValidateResultPath(product, args[index + 1]);
            Receipt? receipt = JsonSerializer.Deserialize<Receipt>(
                File.ReadAllText(path));
            if (receipt is null || !receipt.Success ||
                currentBuild <= 0 ||
                receipt.ExpectedBuild != currentBuild ||
                receipt.ActualBuild != currentBuild)
                return false;

            // The process id written here is what WaitForRelaunchAsync compares against the
            // process it launched.
            WriteAtomic(
                path + ".running",
                Environment.ProcessId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or
            UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Swallows every error, including a rejected path, so reporting a failure can never replace
    /// the exception that caused it. ActualBuild is recorded as 0.
    /// </summary>
    internal static void WriteFailure(
        string product,
        string? resultPath,
        long build,
        Exception error)
    {
        if (resultPath is null)
            return;
        try
        {
            string path = ValidateResultPath(product, resultPath);
            WriteReceipt(
                path,
                new Receipt(false, build, 0, error.Message));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The files are bare names relative to directory. stagePayload fills the staging folder,
    /// stopInstalled must end any running copies, and finishRegistration runs only after the new
    /// build has confirmed startup.
    /// </summary>
    internal static async Task ApplyAsync(
        string product,
        string directory,
        string executableName,
        string[] files,
        long expectedBuild,
        int parentId,
        string resultPath,
        Func<string, Task> stagePayload,
        Func<Task> stopInstalled,
        Action? finishRegistration = null)
    {
        // Trimming the trailing separator makes a drive root such as "C:\" become "C:", which
        // equals its trimmed path root and is rejected below.
        directory = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar);
        resultPath = ValidateResultPath(product, resultPath);
        // A parent id of 0 is allowed and means no requester. A file name like "sub\a.dll" differs
        // from its GetFileName result "a.dll" and is refused.
        if (expectedBuild <= 0 || parentId < 0 || parentId == Environment.ProcessId
            || directory == Path.GetPathRoot(directory)?.TrimEnd(Path.DirectorySeparatorChar)
            || files.Any(name => name != Path.GetFileName(name)))
            throw new InvalidDataException("Invalid update request.");

        string target = Path.Combine(directory, executableName);
        if (!File.Exists(target))
            throw new FileNotFoundException(
                "The installed application is missing.", target);
        // If the requester is still alive, it must be running the installed executable.
        ValidateParent(parentId, target);

        // FileShare.None makes a second ApplyAsync on the same directory fail here, before
        // anything is staged. The lock is held until the method returns.
        using var updateLock = new FileStream(
            Path.Combine(directory, ".lordario-update.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);

        // The staging folder sits inside the install directory under a random name.
        string staging = Path.Combine(
            directory,
            ".lordario-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // Names are added before their replacement starts, so a partially replaced file is rolled
        // back too.
        var committed = new List<string>();
        // Holds only files that had an installed copy. The rest are deleted on rollback instead of
        // restored.
        var backups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        System.Diagnostics.Process? launched = null;
        // Set when rollback fails, so the finally block keeps the staging folder holding the
        // previous files.
        bool preserveBackup = false;

        try
        {
            await stagePayload(staging);
            foreach (string source in files)
            {
                // Every listed file must have been staged. Each existing installed file is copied
                // to "name.previous" before ".ready" is signalled.
                if (!File.Exists(Path.Combine(staging, source)))
                    throw new InvalidDataException(
                        $"Missing update file: {source}");
                string existing = Path.Combine(directory, source);
                if (File.Exists(existing))
                {
                    File.Copy(existing, Path.Combine(staging,
                        source + ".previous"));
                    backups.Add(source);
                }
            }

            // Written only after staging and backups succeed, which lets the running application's
            // WaitForInstallerReadyAsync return.
            WriteAtomic(resultPath + ".ready", "ready");
            // A requester that is still running after 60 seconds raises a timeout. Because nothing
            // has been committed yet, no rollback follows.
            await WaitForParentExitAsync(parentId);
            await stopInstalled();
            foreach (string source in files)
            {
                committed.Add(source);
                await ReplaceWithRetryAsync(
                    Path.Combine(staging, source),
                    Path.Combine(directory, source));
            }
            // The success receipt must exist before launch, since the new process's
            // ConfirmAppStarted rejects anything else.
            WriteReceipt(
                resultPath,
                new Receipt(true, expectedBuild, expectedBuild, null));

            var startInfo = new System.Diagnostics.ProcessStartInfo(target)
            {
                WorkingDirectory = directory,
                UseShellExecute = true,
            };
            startInfo.ArgumentList.Add("--update-result");
            startInfo.ArgumentList.Add(resultPath);
            launched = System.Diagnostics.Process.Start(startInfo)
                ?? throw new IOException(
                    "The updated application could not be started.");
            await WaitForRelaunchAsync(launched, resultPath);
            // A registration failure is only logged. The update still counts as complete.
            try { finishRegistration?.Invoke(); }
            catch (Exception error) { AppendLog(directory, "Registration warning", error); }
        }
        catch (Exception ex)
        {
            AppendLog(directory, "Update failed", ex);
            Exception error = ex;
            // Rollback runs only once a replacement has begun, because before that the installed
            // files are untouched.
            if (committed.Count > 0)
            {
                try
                {
                    // Stop the relaunched copy and the installed application
                    // before rolling back.
                    if (launched is not null && !launched.HasExited)
                    {
                        // The relaunched process is given 15 seconds to exit. A timeout there
                        // counts as a rollback failure.
                        launched.Kill();
                        await launched.WaitForExitAsync()
                            .WaitAsync(TimeSpan.FromSeconds(15));
                    }
                    await stopInstalled();
                    // Files are restored in reverse commit order.
                    foreach (string source in committed.AsEnumerable().Reverse())
                    {
                        string installed = Path.Combine(directory, source);
                        string stagedPrevious = Path.Combine(
                            staging,
                            source + ".previous");
                        // FilesMatch returns false when the installed file is missing, so a
                        // missing file is restored from its backup.
                        if (backups.Contains(source))
                        {
                            // Only replace when the backup is actually
                            // different from the installed file.
                            if (!FilesMatch(stagedPrevious, installed))
                                await ReplaceWithRetryAsync(stagedPrevious, installed);
                        }
                        else File.Delete(installed);
                    }
                }
                catch (Exception rollbackError)
                {
                    // The original message is kept, and the location of the preserved backups is
                    // added to it.
                    preserveBackup = true;
                    error = new IOException(
                        error.Message + " Recovery needs attention; previous "
                        + "files are preserved in " + staging + ".",
                        rollbackError);
                    AppendLog(directory, "Rollback failed", error);
                }
            }
            // This overwrites any success receipt written earlier, so a waiting reader sees the
            // failure.
            WriteFailure(product, resultPath, expectedBuild, error);
            // With no requester id, every process is scanned for one running the installed
            // executable.
            bool requesterStillRunning = parentId > 0
                ? IsRequesterRunning(parentId, target)
                : IsTargetRunning(target);
            // The installed program is restarted only when rollback did not fail and nothing is
            // already running it.
            if (!preserveBackup && File.Exists(target) && !requesterStillRunning)
            {
                try
                {
                    System.Diagnostics.Process.Start(new
                        System.Diagnostics.ProcessStartInfo(target)
                    {
                        WorkingDirectory = directory,
                        UseShellExecute = true,
                    });
                }
                catch (Exception launchError)
                {
                    AppendLog(directory, "Recovery launch failed", launchError);
                }
            }
            throw new IOException(error.Message, error);
        }
        finally
        {
            launched?.Dispose();
            if (!preserveBackup)
            {
                // Deletes staged files and their variants, including the ".displaced" and
                // ".previous.displaced" names that ReplaceWithRetryAsync produces. The
                // non-recursive Directory.Delete fails if anything else remains.
                foreach (string source in files)
                    foreach (string suffix in new[]
                    {
                        "", ".previous", ".incoming", ".displaced",
                        ".previous.displaced",
                    })
                        TryDelete(Path.Combine(staging, source + suffix));
                try { Directory.Delete(staging); }
                catch (Exception error) when (error is IOException or
                    UnauthorizedAccessException)
                {
                    // Kept staging is deliberately the final recovery fallback.
                }
            }
            // The markers are removed whether the update succeeded or failed.
            TryDelete(resultPath + ".ready");
            TryDelete(resultPath + ".running");
        }
    }

    private static void ValidateParent(int parentId, string target)
    {
        // GetProcessById throwing ArgumentException means the requester is already gone, and that
        // is accepted. A Win32Exception from ExecutablePath is not caught here.
        if (parentId == 0) return;
        try
        {
            using var parent = System.Diagnostics.Process.GetProcessById(parentId);
            if (!parent.HasExited &&
                !string.Equals(ExecutablePath(parent), target,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The update requester is not the installed application.");
        }
        catch (ArgumentException) { }
    }

    private static async Task WaitForParentExitAsync(int parentId)
    {
        // Waits at most 60 seconds. The TimeoutException from WaitAsync reaches ApplyAsync's catch
        // block.
        if (parentId == 0) return;
        try
        {
            using var parent = System.Diagnostics.Process.GetProcessById(parentId);
            await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        }
        catch (ArgumentException) { }
    }

    private static async Task WaitForRelaunchAsync(
        System.Diagnostics.Process process,
        string path)
    {
        // Polls every 150 ms for 60 seconds. A marker counts only if it holds this exact process
        // id, so one left by another process does not confirm startup.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (process.HasExited)
                throw new IOException(
                    $"The updated application exited before startup was "
                    + $"confirmed (exit {process.ExitCode}).");
            string marker = path + ".running";
            if (File.Exists(marker) &&
                int.TryParse(await File.ReadAllTextAsync(marker),
                    out int pid) &&
                pid == process.Id)
                return;
            await Task.Delay(150);
        }
        throw new IOException(
            "The updated main window did not confirm startup.");
    }

    internal static async Task ReplaceWithRetryAsync(
        string source,
        string target)
    {
        // Each attempt moves the target aside to "source.displaced", moves source into place and
        // deletes the displaced copy.
        for (int attempt = 0; ; ++attempt)
        {
            string displaced = source + ".displaced";
            try
            {
                if (File.Exists(target)) File.Move(target, displaced);
                try { File.Move(source, target); }
                catch
                {
                    // A failed move must not destroy the original.
                    if (File.Exists(displaced) && !File.Exists(target))
                        File.Move(displaced, target);
                    throw;
                }
                TryDelete(displaced);
                return;
            }
            catch (Exception error) when (error is IOException or
                UnauthorizedAccessException)
            {
                // Ten attempts at most, with delays of 250, 500 and so on up to 2250 ms, 11250 ms
                // in total. Retrying stops early once the source file is gone.
                if (attempt < 9 && File.Exists(source))
                    await Task.Delay(250 * (attempt + 1));
                else throw new IOException(
                    $"Could not replace '{target}'. {error.Message}", error);
            }
        }
    }

    private static bool FilesMatch(string first, string second)
    {
        // A missing file never matches. Lengths are compared before hashing both files with
        // SHA-256.
        if (!File.Exists(first) || !File.Exists(second)) return false;
        using var firstStream = File.OpenRead(first);
        using var secondStream = File.OpenRead(second);
        return firstStream.Length == secondStream.Length &&
            System.Security.Cryptography.SHA256.HashData(firstStream)
                .SequenceEqual(
                    System.Security.Cryptography.SHA256.HashData(secondStream));
    }

    private static bool IsTargetRunning(string target)
    {
        // Processes that exit or cannot be inspected during the scan are skipped rather than
        // counted.
        foreach (var process in System.Diagnostics.Process.GetProcesses())
            using (process)
                try
                {
                    if (!process.HasExited &&
                        string.Equals(ExecutablePath(process), target,
                            StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception error) when (error is
                    InvalidOperationException or
                    System.ComponentModel.Win32Exception)
                {
                    // Attachment state changed or the process is elevated.
                }
        return false;
    }

    private static bool IsRequesterRunning(int parentId, string target)
    {
        try
        {
            // A missing process means not running. One that cannot be inspected counts as running.
            using var process = System.Diagnostics.Process.GetProcessById(parentId);
            return !process.HasExited &&
                string.Equals(
                    ExecutablePath(process),
                    target,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
        catch (System.ComponentModel.Win32Exception)
        {
            // The process exists but cannot be inspected: do not relaunch a
            // possible second copy over it.
            return true;
        }
    }

    // Under Mono the main module is the runtime; the program is the .exe image it mapped.
    internal static string? ExecutablePath(System.Diagnostics.Process process)
    {
        // The maps file exists only where /proc is available. Elsewhere the lookup falls back to
        // MainModule.
        string maps = $"/proc/{process.Id}/maps";
        try
        {
            // Each maps line is cut from its first '/' to keep the mapped path, and the first path
            // ending in ".exe" is used.
            return (File.Exists(maps)
                ? File.ReadLines(maps)
                    .Select(line => line.IndexOf('/') is var start and >= 0 ? line.Substring(start) : "")
                    .FirstOrDefault(file => file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                : null) ?? process.MainModule?.FileName;
        }
        catch (UnauthorizedAccessException error)
        {
            // A process that may not be inspected, as Windows answers for an elevated one.
            throw new System.ComponentModel.Win32Exception(5, error.Message);
        }
    }

    /// <summary>
    /// Receipts go through WriteAtomic, so the poller never reads half-written JSON.
    /// </summary>
    private static void WriteReceipt(string path, Receipt receipt) =>
        WriteAtomic(path, JsonSerializer.Serialize(receipt));

    /// <summary>
    /// Writing to ".tmp" and then moving it over the target with overwrite means readers see either
    /// the old content or the whole new value.
    /// </summary>
    private static void WriteAtomic(string path, string value)
    {
        File.WriteAllText(path + ".tmp", value);
        File.Move(path + ".tmp", path, true);
    }

    private static void AppendLog(
        string directory,
        string context,
        Exception error)
    {
        try
        {
            // The "O" format gives an ISO 8601 round-trip timestamp. Entries go to update.log in
            // the install directory.
            File.AppendAllText(
                Path.Combine(directory, "update.log"),
                $"{DateTimeOffset.Now:O} {context}: {error}\n");
        }
        catch (Exception)
        {
            // Diagnostics must not mask the original update failure.
        }
    }

    /// <summary>
    /// Only IO and access errors are ignored. Any other exception still propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or
            UnauthorizedAccessException)
        {
        }
    }
}
