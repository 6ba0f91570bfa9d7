namespace RigRoom.Setup;

internal static class WindowsFolderPicker
{
    private const string FolderName = "RigRoom";

    /// <summary>Lets the user choose where RigRoom goes; a chosen parent folder gets a RigRoom folder of its own.</summary>
    public static string? Pick(IWin32Window owner, string current)
    {
        using var dialog = new FolderBrowserDialog { ShowNewFolderButton = true };
        var parent = Path.GetDirectoryName(current);
        dialog.SelectedPath = Directory.Exists(current) ? current : Directory.Exists(parent) ? parent! : string.Empty;
        if (dialog.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return null;
        var chosen = dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Path.GetFileName(chosen), FolderName, StringComparison.OrdinalIgnoreCase)
            ? chosen
            : Path.Combine(chosen, FolderName);
    }

    /// <summary>
    /// The location check: a full path that is not a drive root, not a file, not inside the Windows or
    /// Program Files folders (a per-user setup cannot write there), and either new, empty or already RigRoom's.
    /// </summary>
    public static bool IsValidLocation(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
            path!.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
            (Path.DirectorySeparatorChar == '\\' && !((path.Length > 2 && path[1] == ':') || path.StartsWith(@"\\", StringComparison.Ordinal))))
            return false;
        string full;
        try
        {
            full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return false;
        }
        if (full.Length == 0 || string.Equals(full, Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
            File.Exists(full))
            return false;
        foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var system = Environment.GetFolderPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            if (system.Length > 0 && (string.Equals(full, system, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(system + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                return false;
        }
        try
        {
            return !Directory.Exists(full) || !Directory.EnumerateFileSystemEntries(full).Any() ||
                File.Exists(Path.Combine(full, "RigRoom.exe"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>--folder-picker-test path: the location check's verdict as the exit code (0 accepted, 1 refused).</summary>
    public static Task ValidateForTestAsync(string path)
    {
        Environment.ExitCode = IsValidLocation(path) ? 0 : 1;
        return Task.CompletedTask;
    }
}
