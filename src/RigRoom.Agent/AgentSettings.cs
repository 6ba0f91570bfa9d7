namespace RigRoom.Agent;

// GET/POST /api/v1/settings: the desktop window's toggles. In a POST, a missing (null) field stays as it is.
public sealed record AgentSettings(
    bool? RemotePowerEnabled = null,
    bool? PhoneConnectionsEnabled = null,
    bool? StartsWithWindows = null,
    string? FileTransferDirectory = null);
