using System.Security.Cryptography;
using RigRoom.Core;

namespace RigRoom.Tests;

public class PayloadCryptoTests
{
    private static readonly string Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public void EnvelopeRoundTrips()
    {
        var envelope = PayloadCrypto.Encrypt("command", new CommandRequest("volume", 40, RequestId: "r1"), Key);

        var request = PayloadCrypto.Decrypt<CommandRequest>(envelope, Key);

        Assert.Equal("command", envelope.Type);
        Assert.Equal(new CommandRequest("volume", 40, RequestId: "r1"), request);
        Assert.DoesNotContain("volume", envelope.Payload);
    }

    [Fact]
    public void ChangedByteTypeOrWrongKeyIsRefused()
    {
        var envelope = PayloadCrypto.Encrypt("command", new CommandRequest("mute", 1), Key);
        var cipher = Convert.FromBase64String(envelope.Payload);
        cipher[0] ^= 1;

        Assert.Throws<CryptographicException>(() =>
            PayloadCrypto.Decrypt<CommandRequest>(envelope with { Payload = Convert.ToBase64String(cipher) }, Key));
        Assert.Throws<CryptographicException>(() =>
            PayloadCrypto.Decrypt<CommandRequest>(envelope with { Type = "telemetry" }, Key));
        Assert.Throws<CryptographicException>(() =>
            PayloadCrypto.Decrypt<CommandRequest>(envelope, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
    }
}
