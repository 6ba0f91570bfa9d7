/*
 * Immutable message records for a remote session: keyboard event batches and their results,
 * program icon requests, and file transfers sent as a start, indexed chunks, then an end or a
 * cancel, each answered with a result.
 */
using System.Text.Json;

namespace RigRoom.Core;

public sealed record RemoteKeyboardBatch(
    string SessionId,
    long Sequence,
    IReadOnlyList<RemoteKeyboardEvent> Events);

/// <summary>
/// Repeats the batch's SessionId and Sequence, so a result can be paired with its batch.
/// </summary>
public sealed record RemoteKeyboardResult(
    string SessionId,
    long Sequence,
    bool Accepted,
    string Message,
    string? InputLanguage = null,
    bool? NativeMode = null);

public sealed record ProgramIconRequest(
    string RequestId,
    string IconId);

public sealed record FileTransferStart(
    string TransferId,
    string FileName,
    long Size,
    string? MimeType = null);

/// <summary>
/// Data is a string, so chunk bytes must travel as text.
/// </summary>
public sealed record FileTransferChunk(
    string TransferId,
    int Index,
    string Data);

public sealed record FileTransferEnd(
    string TransferId);

public sealed record FileTransferCancel(
    string TransferId);

/// <summary>
/// MaxChunkBytes stays null unless a chunk size limit is reported.
/// </summary>
public sealed record FileTransferResult(
    string TransferId,
    bool Accepted,
    string Stage,
    long BytesReceived,
    string Message,
    string? SavedPath = null,
    int? MaxChunkBytes = null);

public sealed record RemoteKeyboardEvent(
    string Type,
    string? Text = null,
    string? Key = null);
