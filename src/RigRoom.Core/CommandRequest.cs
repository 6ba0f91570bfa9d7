/*
 * Immutable command message whose value, argument, request id and client send time are optional.
 */
using System;

namespace RigRoom.Core;

public sealed record CommandRequest(
    string Command,
    int? Value = null,
    string? Argument = null,
    string? RequestId = null,
    DateTimeOffset? ClientSentAt = null);
