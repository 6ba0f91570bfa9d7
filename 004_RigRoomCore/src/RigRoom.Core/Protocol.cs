using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace RigRoom.Core;

public sealed record PairRequest(string Code, string ClientName);
