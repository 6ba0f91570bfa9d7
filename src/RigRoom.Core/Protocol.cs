/*
 * Encrypts and authenticates typed messages with one shared base64 key. Encrypt turns a value into
 * web-style JSON, encrypts it with AES under a fresh random IV and packs type, IV, ciphertext and
 * an HMAC into a RemoteEnvelope. Decrypt checks that HMAC before it decrypts and deserializes,
 * using keys derived the same way.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace RigRoom.Core;

public sealed record PairRequest(string Code, string ClientName);

public sealed record RemoteEnvelope(string Type, string Nonce, string Payload, string Mac);

public static class PayloadCrypto
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static RemoteEnvelope Encrypt<T>(string type, T value, string key)
    {
        var (encryptionKey, macKey) = DeriveKeys(key);
        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        // A new IV per call means the same value encrypts differently each time; it travels as the
        // envelope's Nonce.
        aes.GenerateIV();
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        using var encryptor = aes.CreateEncryptor();
        var nonce = Convert.ToBase64String(aes.IV);
        var payload = Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
        return new RemoteEnvelope(type, nonce, payload, Mac(macKey, type, nonce, payload));
    }

    public static T Decrypt<T>(RemoteEnvelope envelope, string key)
    {
        var (encryptionKey, macKey) = DeriveKeys(key);
        var expected = Convert.FromBase64String(Mac(macKey, envelope.Type, envelope.Nonce, envelope.Payload));
        var supplied = Convert.FromBase64String(envelope.Mac ?? string.Empty);
        // The comparison runs in fixed time, and a mismatch throws before any decryption is
        // attempted.
        if (!CryptographicOperations.FixedTimeEquals(expected, supplied))
        {
            throw new CryptographicException("The message authentication code does not match.");
        }

        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        aes.IV = Convert.FromBase64String(envelope.Nonce);
        using var decryptor = aes.CreateDecryptor();
        var cipher = Convert.FromBase64String(envelope.Payload);
        var plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        // A payload that deserializes to null, such as the JSON literal null, is rejected as
        // empty.
        return JsonSerializer.Deserialize<T>(plain, JsonOptions)
               ?? throw new CryptographicException("The message is empty.");
    }

    public static string Sha256Base64(string text)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// The two labels differ, so the two 32-byte HMAC-SHA256 outputs give separate keys; key must
    /// be valid base64.
    /// </summary>
    private static (byte[] EncryptionKey, byte[] MacKey) DeriveKeys(string key)
    {
        using var hmac = new HMACSHA256(Convert.FromBase64String(key));
        return (hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes("rigroom-encryption")),
            hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes("rigroom-authentication")));
    }

    private static string Mac(byte[] macKey, string type, string nonce, string payload)
    {
        using var hmac = new HMACSHA256(macKey);
        // Fields are joined with newlines, so the MAC also covers the message type, and a changed
        // type fails verification.
        return Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(type + "\n" + nonce + "\n" + payload)));
    }
}
