namespace RigRoom.Agent.Services;

public sealed record StorageDescriptor(string Model, string MediaType);
