using System.Globalization;

namespace RigRoom.Desktop;

/// <summary>Releases can work together while the first two version numbers are equal.</summary>
internal static class ReleaseCompatibility
{
    public static bool CanInteract(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return true;
        }

        return ReadMajorMinor(first!) is { } left && ReadMajorMinor(second!) is { } right && left == right;
    }

    private static (int Major, int Minor)? ReadMajorMinor(string version)
    {
        var parts = version.Trim().TrimStart('v', 'V').Split('+', '-')[0].Split('.');
        var minor = 0;
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) ||
            parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor))
        {
            return null;
        }

        return (major, minor);
    }
}
