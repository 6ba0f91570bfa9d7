/*
 * Receives files uploaded in numbered, Base64-encoded chunks and writes each upload to a randomly
 * named .part file, which is renamed into the transfer directory only once the declared size has
 * arrived. Begin opens the stream and registers a session in a concurrent dictionary keyed by
 * owner and transfer id. Append must then be called with chunk indices 0, 1, 2 and so on, in that
 * order. Complete or Cancel ends the session. A failed chunk also ends it and deletes the partial
 * file, so the client has to start again with Begin.
 */
using System.Collections.Concurrent;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

/// <summary>Receives mobile uploads into a bounded, separate transfer directory.</summary>
public sealed class FileTransferService
{
    /// <summary>
    /// Counts decoded bytes, not Base64 text, and is sent back to the client in the ready result as
    /// its chunk limit.
    /// </summary>
    public const int MaximumChunkBytes = 1024 * 1024;
    public const long MaximumFileBytes = 2L * 1024 * 1024 * 1024;
    private readonly AgentOptions _options;
    private readonly AgentFeatureSettings? _settings;
    /// <summary>
    /// Keys have the form owner:transferId, so two owners may reuse the same transfer id without
    /// clashing.
    /// </summary>
    private readonly ConcurrentDictionary<string, TransferSession> _sessions = new(StringComparer.Ordinal);

    public FileTransferService(AgentOptions options, AgentFeatureSettings? settings = null)
    {
        _options = options;
        _settings = settings;
    }

    /// <summary>
    /// The settings value overrides the options value. It is read on each Begin, and every session
    /// keeps the directory it started with.
    /// </summary>
    private string TransferDirectory => _settings?.FileTransferDirectory ?? _options.FileTransferDirectory;

    public FileTransferResult Begin(string owner, FileTransferStart request)
    {
        if (!IsValidId(request.TransferId))
        {
            return Rejected(request.TransferId, "invalid-transfer-id", "파일 전송 식별자가 올바르지 않습니다.");
        }
        // A size of zero is accepted: such an upload can be completed at once, with no chunks.
        if (request.Size is < 0 or > MaximumFileBytes)
        {
            return Rejected(request.TransferId, "invalid-size", "파일 크기는 최대 2GB까지 전송할 수 있습니다.");
        }

        try
        {
            var directory = TransferDirectory;
            Directory.CreateDirectory(directory);
            var fileName = SanitizeFileName(request.FileName);
            var key = SessionKey(owner, request.TransferId);
            // The random name keeps uploads of the same file name apart. The real name is chosen
            // only at commit.
            var temporaryPath = Path.Combine(directory, $".rigroom-{Guid.NewGuid():N}.part");
            var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                MaximumChunkBytes,
                FileOptions.SequentialScan);
            var session = new TransferSession(fileName, request.Size, directory, temporaryPath, stream);
            // If this owner already has a live session with this id, the new stream is closed and
            // its .part file deleted, and the existing session is left untouched.
            if (!_sessions.TryAdd(key, session))
            {
                session.DisposeAndDelete();
                return Rejected(request.TransferId, "already-started", "이미 진행 중인 파일 전송입니다.");
            }
            return new FileTransferResult(request.TransferId, true, "ready", 0, "PC가 파일을 받을 준비를 마쳤습니다.", null, MaximumChunkBytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Rejected(request.TransferId, "storage-unavailable", $"PC 저장 폴더를 준비하지 못했습니다: {exception.Message}");
        }
    }

    public FileTransferResult Append(string owner, FileTransferChunk request)
    {
        var key = SessionKey(owner, request.TransferId);
        if (!_sessions.TryGetValue(key, out var session))
        {
            return Rejected(request.TransferId, "transfer-not-found", "진행 중인 파일 전송을 찾지 못했습니다.");
        }

        // The per-session lock serializes the chunks of one upload while other uploads proceed in
        // parallel.
        lock (session.Sync)
        {
            try
            {
                // A repeated or skipped index ends the whole transfer rather than being ignored.
                if (request.Index != session.NextIndex)
                {
                    return Fail(key, request.TransferId, session, "chunk-order", "파일 조각의 순서가 올바르지 않습니다.");
                }
                // Malformed Base64 throws FormatException, which the catch below turns into
                // write-failed.
                var data = Convert.FromBase64String(request.Data);
                if (data.Length > MaximumChunkBytes)
                {
                    return Fail(key, request.TransferId, session, "chunk-too-large", "파일 조각의 크기가 제한을 초과했습니다.");
                }
                // For example, with an expected size of 10 and 8 bytes already received, a 3-byte
                // chunk exceeds the remaining 2 bytes and is rejected.
                if ((long)data.Length > session.ExpectedSize - session.BytesReceived)
                {
                    return Fail(key, request.TransferId, session, "size-overflow", "수신한 데이터가 원래 파일 크기를 초과했습니다.");
                }
                session.Stream.Write(data);
                session.BytesReceived += data.Length;
                session.NextIndex++;
                return new FileTransferResult(request.TransferId, true, "receiving", session.BytesReceived, "파일을 받는 중입니다.");
            }
            catch (Exception exception) when (exception is IOException or FormatException or UnauthorizedAccessException or ObjectDisposedException)
            {
                return Fail(key, request.TransferId, session, "write-failed", $"파일을 저장하지 못했습니다: {exception.Message}");
            }
        }
    }

    public FileTransferResult Complete(string owner, FileTransferEnd request)
    {
        var key = SessionKey(owner, request.TransferId);
        // The session is removed before locking, so later Append or Cancel calls no longer find
        // it. An Append that already holds the lock finishes first.
        if (!_sessions.TryRemove(key, out var session))
        {
            return Rejected(request.TransferId, "transfer-not-found", "진행 중인 파일 전송을 찾지 못했습니다.");
        }

        lock (session.Sync)
        {
            try
            {
                if (session.BytesReceived != session.ExpectedSize)
                {
                    var received = session.BytesReceived;
                    session.DisposeAndDelete();
                    return new FileTransferResult(request.TransferId, false, "size-mismatch", received, "파일이 완전히 도착하지 않았습니다.");
                }
                // Flushing through to disk and closing the handle must happen before the move,
                // because the stream was opened with FileShare.None.
                session.Stream.Flush(true);
                session.Stream.Dispose();
                // An existing file is never overwritten. If a file appears at the chosen path
                // before the move, File.Move throws IOException and the commit-failed path removes
                // the upload.
                var destinationPath = NextAvailablePath(session.Directory, session.FileName);
                File.Move(session.TemporaryPath, destinationPath);
                return new FileTransferResult(request.TransferId, true, "completed", session.BytesReceived, "파일 전송을 완료했습니다.", destinationPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                session.DisposeAndDelete();
                return new FileTransferResult(request.TransferId, false, "commit-failed", session.BytesReceived, $"파일을 완료하지 못했습니다: {exception.Message}");
            }
        }
    }

    public FileTransferResult Cancel(string owner, FileTransferCancel request)
    {
        var key = SessionKey(owner, request.TransferId);
        if (_sessions.TryRemove(key, out var session))
        {
            session.DisposeAndDelete();
        }
        // Reports success even when no session matched, so repeating a cancel is harmless.
        return new FileTransferResult(request.TransferId, true, "cancelled", 0, "파일 전송을 취소했습니다.");
    }

    /// <summary>Removes every upload that belongs to the given owner.</summary>
    public void CancelOwner(string owner)
    {
        // The trailing colon keeps owner "ab" from matching the keys of owner "abc".
        var prefix = owner + ":";
        foreach (var key in _sessions.Keys.Where(value => value.StartsWith(prefix, StringComparison.Ordinal)))
        {
            if (_sessions.TryRemove(key, out var session))
            {
                session.DisposeAndDelete();
            }
        }
    }

    public static string SanitizeFileName(string? value)
    {
        // GetFileName drops any directory part, so "../notes.txt" becomes "notes.txt".
        var name = Path.GetFileName(value ?? string.Empty).Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }
        name = name.TrimEnd('.', ' ');
        // Names that end up blank fall back to "mobile-file". Longer names are cut to 180
        // characters.
        return string.IsNullOrWhiteSpace(name) ? "mobile-file" : name[..Math.Min(name.Length, 180)];
    }

    /// <summary>
    /// Removing the session means further chunks for this id get transfer-not-found. The byte count
    /// returned is the count from before the failure.
    /// </summary>
    private FileTransferResult Fail(string key, string transferId, TransferSession session, string stage, string message)
    {
        _sessions.TryRemove(key, out _);
        var received = session.BytesReceived;
        session.DisposeAndDelete();
        return new FileTransferResult(transferId, false, stage, received, message);
    }

    private static FileTransferResult Rejected(string transferId, string stage, string message) =>
        new(transferId ?? string.Empty, false, stage, 0, message);

    /// <summary>
    /// Ids must be 8 to 80 letters, digits, hyphens or underscores. A null id is rejected here,
    /// which is why Rejected substitutes an empty string for it.
    /// </summary>
    private static bool IsValidId(string? value) =>
        value is { Length: >= 8 and <= 80 } && value.All(character => char.IsLetterOrDigit(character) || character is '-' or '_');

    private static string SessionKey(string owner, string transferId) => owner + ":" + transferId;

    /// <summary>
    /// If "report.pdf" exists, this tries "report (1).pdf", then "report (2).pdf", and so on up to
    /// 9999. After that it falls back to a GUID suffix.
    /// </summary>
    private static string NextAvailablePath(string directory, string fileName)
    {
        var path = Path.Combine(directory, fileName);
        if (!File.Exists(path))
        {
            return path;
        }
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 1; index < 10000; index++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({index}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
        return Path.Combine(directory, $"{stem}-{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Holds the state of one upload. BytesReceived and NextIndex change only inside Append, under
    /// Sync.
    /// </summary>
    private sealed class TransferSession(string fileName, long expectedSize, string directory, string temporaryPath, FileStream stream)
    {
        public object Sync { get; } = new();
        public string FileName { get; } = fileName;
        public long ExpectedSize { get; } = expectedSize;
        public string Directory { get; } = directory;
        public string TemporaryPath { get; } = temporaryPath;
        public FileStream Stream { get; } = stream;
        public long BytesReceived { get; set; }
        public int NextIndex { get; set; }

        public void DisposeAndDelete()
        {
            try
            {
                Stream.Dispose();
            }
            catch
            {
                // The original disk failure is the useful error; cleanup is best effort.
            }
            // Runs even if disposing the stream threw, so the .part file is still removed where
            // possible.
            try
            {
                if (File.Exists(TemporaryPath))
                {
                    File.Delete(TemporaryPath);
                }
            }
            catch
            {
                // A stale .part file can be deleted manually; never block a live agent.
            }
        }
    }
}
