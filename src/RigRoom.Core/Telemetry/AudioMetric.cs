/*
 * Immutable records describing an audio snapshot: output and microphone levels, optional device
 * and per-process session lists, and current media playback details nested inside the top-level
 * AudioMetric.
 */
using System.Collections.Generic;

namespace RigRoom.Core;

public sealed record AudioSessionMetric(
    string Id,
    int ProcessId,
    string Name,
    int VolumePercent,
    bool Muted);

public sealed record MediaMetric(
    bool Available,
    string? Title = null,
    string? Artist = null,
    string? SourceApp = null,
    string? PlaybackStatus = null);

/// <summary>
/// The lists default to null rather than empty, so readers must check for null, and record equality
/// compares these lists by reference, not by contents.
/// </summary>
public sealed record AudioMetric(
    int VolumePercent,
    bool Muted,
    bool Available,
    IReadOnlyList<AudioDeviceMetric>? Devices = null,
    IReadOnlyList<AudioSessionMetric>? Sessions = null,
    IReadOnlyList<AudioDeviceMetric>? InputDevices = null,
    int MicrophoneVolumePercent = 0,
    bool MicrophoneMuted = false,
    bool MicrophoneAvailable = false,
    MediaMetric? Media = null);
