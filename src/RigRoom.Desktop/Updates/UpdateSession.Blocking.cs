namespace Lordario.Updates;

internal static partial class UpdateSession
{
    /// <summary>
    /// True when this instance was started by the updater (--update-result with
    /// its result file), which waits for it to confirm startup.
    /// </summary>
    internal static bool IsBlockingProcess(string product, string[] args)
    {
        int index = Array.IndexOf(args, "--update-result");
        if (index < 0 || index + 1 >= args.Length) return false;
        try
        {
            return File.Exists(ValidateResultPath(product, args[index + 1]));
        }
        catch (Exception error) when (error is IOException or
            InvalidDataException or
            UnauthorizedAccessException or ArgumentException or
            NotSupportedException)
        {
            return false;
        }
    }
}
