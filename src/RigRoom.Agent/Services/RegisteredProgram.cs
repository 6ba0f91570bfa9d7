/*
 * Immutable record tying a program's ID and name to its path.
 */
namespace RigRoom.Agent.Services;

public sealed record RegisteredProgram(string Id, string Name, string Path);
