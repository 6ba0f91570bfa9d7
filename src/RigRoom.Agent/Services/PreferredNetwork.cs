/*
 * Pairs a network interface with its address and optional broadcast and gateway addresses.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace RigRoom.Agent.Services;

public sealed record PreferredNetwork(NetworkInterface Network, IPAddress Address, IPAddress? BroadcastAddress, IPAddress? GatewayAddress);
