/*
 * Issues a short random pairing code that expires after a configured lifetime and is replaced as
 * soon as it is matched once. All state sits behind one lock: reading Current renews a code whose
 * time has run out, and Consume compares normalized input, then rotates the code on a match.
 */
using System.Security.Cryptography;
using System.Text;

namespace RigRoom.Agent.Services;

public sealed class PairingCodeService
{
    /// <summary>
    /// Has 32 symbols and leaves out I, O, 0 and 1. Because 256 is divisible by 32, each random
    /// byte maps to every symbol with equal odds.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object _gate = new();
    private readonly TimeSpan _lifetime;
    private string _code = string.Empty;
    private DateTimeOffset _expiresAt;

    public PairingCodeService(AgentOptions options)
    {
        _lifetime = options.PairingLifetime;
        Refresh();
    }

    public (string Code, DateTimeOffset ExpiresAt) Current
    {
        get
        {
            lock (_gate)
            {
                if (_expiresAt <= DateTimeOffset.UtcNow) RefreshUnsafe();
                return (_code, _expiresAt);
            }
        }
    }

    public bool Consume(string supplied)
    {
        lock (_gate)
        {
            var matches = _expiresAt > DateTimeOffset.UtcNow &&
                          string.Equals(Normalize(supplied), _code, StringComparison.Ordinal);
            if (matches) RefreshUnsafe(); // Expire immediately after a correct pairing code.
            return matches;
        }
    }

    public void Refresh()
    {
        lock (_gate)
            RefreshUnsafe();
    }

    /// <summary>
    /// The caller must already hold _gate. Eight random bytes give an eight-character code, and the
    /// expiry restarts from now.
    /// </summary>
    private void RefreshUnsafe()
    {
        var bytes = RandomNumberGenerator.GetBytes(8);
        _code = new string(bytes.Select(value => Alphabet[value % Alphabet.Length]).ToArray());
        _expiresAt = DateTimeOffset.UtcNow.Add(_lifetime);
    }

    /// <summary>
    /// Strips everything but letters and digits and upper-cases the rest, so "ab-cd 12ef" becomes
    /// "ABCD12EF" before the ordinal comparison.
    /// </summary>
    private static string Normalize(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
