// Stand-in for the RigRoom release feed (https://release-feed.example) that ApplicationUpdater reads.
//   GET /api/latest       {"windows":{"version","build","fileName","size","sha256","url"}} for the setup file given with --setup
//                         (size and SHA-256 computed from the file as it is now), {"windows":null} without one.
//                         version/build: --release-version/--release-build, else the file's informational version
//                         ("0.1.0+20261210.01" → "0.1.0", 2026121001), else "0.1.0" and the file's write time as yyyyMMddHH.
//   GET /download/windows the file itself (404 without one).
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;

namespace RigRoom.Servers;

public sealed class ReleaseFeed(string? setupPath, string? releaseVersion, long? releaseBuild)
{
    private const string DownloadUrl = "https://release-feed.example/download/windows";
    private readonly object _gate = new();
    private (long Length, DateTime WrittenAt, string Sha256)? _hash;

    public void Map(WebApplication app)
    {
        app.MapGet("/api/latest", Latest);
        app.MapGet("/download/windows", () => setupPath is null
            ? Results.NotFound()
            : Results.File(setupPath, "application/octet-stream", Path.GetFileName(setupPath)));
    }

    private IResult Latest()
    {
        if (setupPath is null) return Results.Json(new { windows = (object?)null });
        var file = new FileInfo(setupPath);
        var (version, build) = ReadVersion(file);
        return Results.Json(new
        {
            windows = new
            {
                version,
                build = build.ToString(CultureInfo.InvariantCulture),
                fileName = file.Name,
                size = file.Length,
                sha256 = Hash(file),
                url = DownloadUrl,
            },
        });
    }

    private (string Version, long Build) ReadVersion(FileInfo file)
    {
        string? product = null;
        try
        {
            product = FileVersionInfo.GetVersionInfo(file.FullName).ProductVersion;
        }
        catch (Exception error) when (error is IOException or BadImageFormatException)
        {
        }
        var separator = product?.IndexOf('+') ?? -1;
        var version = releaseVersion
            ?? (separator > 0 ? product![..separator] : null)
            ?? "0.1.0";
        var build = releaseBuild
            ?? (separator > 0 && long.TryParse(new string(product![(separator + 1)..].Where(char.IsDigit).ToArray()), out var fromFile) ? fromFile : (long?)null)
            ?? long.Parse(file.LastWriteTimeUtc.ToString("yyyyMMddHH", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return (version, build);
    }

    private string Hash(FileInfo file)
    {
        lock (_gate)
        {
            if (_hash is { } known && known.Length == file.Length && known.WrittenAt == file.LastWriteTimeUtc) return known.Sha256;
            using var stream = file.OpenRead();
            var sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            _hash = (file.Length, file.LastWriteTimeUtc, sha256);
            return sha256;
        }
    }
}
