/*
 * Gives executable files short stable IDs and later serves each one's associated icon as a base64
 * 64×64 PNG. Remember must run first, because Read answers only for IDs that Remember registered.
 * Extracted payloads are cached per ID in memory. Both maps are concurrent dictionaries, so
 * registration and reads can run from several threads.
 */
using System.Collections.Concurrent;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class ProgramIconService
{
    private readonly ConcurrentDictionary<string, string> _paths = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _payloads = new(StringComparer.Ordinal);

    public string? Remember(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) return null;
        var path = Path.GetFullPath(executablePath);
        var info = new FileInfo(path);
        // The key combines the upper-cased full path, the file size and the last-write ticks. A
        // file whose size or write time changes gets a new ID, and paths that differ only in case
        // share one.
        var key = $"{path.ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        // The first 20 hex characters of the SHA-256 hash keep 80 bits of the digest.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..20];
        _paths[id] = path;
        return id;
    }

    public CommandResult Read(string? iconId)
    {
        if (string.IsNullOrWhiteSpace(iconId) || !_paths.TryGetValue(iconId, out var path))
            return new CommandResult(false, "프로그램 아이콘을 찾을 수 없습니다.");
        // On a cache miss the icon is extracted. Failed extractions are not cached, so the next
        // call tries again.
        if (!_payloads.TryGetValue(iconId, out var payload))
        {
            payload = Extract(path);
            if (payload is not null) _payloads[iconId] = payload;
        }
        // On success the result carries the payload, content type "image/png" and a file name
        // formed as the ID plus ".png".
        return payload is null
            ? new CommandResult(false, "이 프로그램에는 읽을 수 있는 아이콘이 없습니다.")
            : new CommandResult(true, "프로그램 아이콘을 읽었습니다.", payload, "image/png", iconId + ".png");
    }

    private static string? Extract(string path)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            using var bitmap = icon.ToBitmap();
            // The icon is scaled onto a cleared, transparent 64×64 ARGB canvas. SourceCopy writes
            // the source alpha directly instead of blending it with the background.
            using var normalized = new System.Drawing.Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(normalized))
            {
                graphics.Clear(System.Drawing.Color.Transparent);
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawImage(bitmap, new System.Drawing.Rectangle(0, 0, 64, 64));
            }
            using var stream = new MemoryStream();
            normalized.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(stream.ToArray());
        }
        catch (Exception exception) when (exception is ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }
}
