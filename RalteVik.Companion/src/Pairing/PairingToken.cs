using System.Security.Cryptography;
using System.Text;

namespace RalteVik.Companion.Pairing;

/// <summary>
/// The shared secret a phone must present to pair: shown as text and inside the QR code.
/// </summary>
public sealed class PairingToken
{
    /// <summary>No 0/O or 1/I/L, so a token read off the screen is typed back right.</summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int Length = 8;

    private PairingToken(string value) => Value = value;

    public string Value { get; }

    public static PairingToken Generate() =>
        new(string.Concat(Enumerable.Range(0, Length).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)])));

    /// <summary>A given token (--token, or a stored one), used as it is but for surrounding blanks.</summary>
    public static PairingToken FromValue(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return new PairingToken(value.Trim());
    }

    /// <summary>
    /// Whether a phone's token is this one: exact, and compared in constant time so the reply
    /// timing tells nothing about how much of a guess was right.
    /// </summary>
    public bool Matches(string? candidate) =>
        candidate is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate), Encoding.UTF8.GetBytes(Value));

    public override string ToString() => Value;
}
