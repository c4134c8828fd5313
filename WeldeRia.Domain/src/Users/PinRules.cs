using System.Security.Cryptography;
using System.Text;

namespace WeldeRia.Domain.Users;

/// <summary>
/// What a PIN is allowed to be, and how one is stored. Lives in Domain so the shell and the tests
/// agree on the same rules instead of each re-deriving them.
/// </summary>
public static class PinRules
{
    public const int Length = 4;

    public const string WrongLengthError = "El PIN debe tener 4 números.";
    public const string MismatchError = "Los PIN no coinciden.";
    public const string TakenError = "Ese PIN ya lo usa otra persona.";
    public const string IncorrectError = "PIN incorrecto";

    /// <summary>
    /// Only ASCII '0'–'9' count, and null fails. The length test and the digit test together
    /// require exactly four of them.
    /// </summary>
    public static bool IsWellFormed(string? pin) =>
        pin is { Length: Length } && pin.All(character => character is >= '0' and <= '9');

    /// <summary>
    /// Why this proposed PIN can't be used, or null if it can. Taken PINs are excluded because the
    /// PIN alone identifies the person.
    /// </summary>
    public static string? Validate(string? pin, string? repeated, bool takenBySomeoneElse)
    {
        // Checks run in this order, so a malformed PIN reports the length message even when it
        // also mismatches or is taken.
        if (!IsWellFormed(pin)) return WrongLengthError;
        // A null repeat means there was no confirmation step, so the comparison is skipped.
        if (repeated is not null && pin != repeated) return MismatchError;
        return takenBySomeoneElse ? TakenError : null;
    }

    /// <summary>
    /// A random PIN nobody else has. Bounded: a restaurant is never close to 10 000 people.
    /// </summary>
    public static string? Generate(Func<string, bool> isTaken)
    {
        // Gives up after 200 draws and returns null, so callers must handle a null PIN.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            // The upper bound is exclusive, giving 0–9999. "D4" pads the number, so 42 becomes
            // "0042".
            var candidate = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
            if (!isTaken(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>
    /// PBKDF2 so that short numeric PINs are not one fast hash away from recovery for whoever copies
    /// the database; the unlock is the only place that pays the cost.
    /// </summary>
    private const int Iterations = 120000;
    private const int HashBytes = 32;
    private const int SaltBytes = 16;

    public static string NewSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(SaltBytes));

    /// <summary>
    /// The salt must be base64, as NewSalt produces (16 bytes become 24 characters). Any other
    /// string throws on decoding.
    /// </summary>
    public static string Hash(string pin, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin),
            Convert.FromBase64String(salt),
            Iterations,
            HashAlgorithmName.SHA256,
            HashBytes));

    /// <summary>
    /// A length mismatch returns false. A stored hash that is not base64 throws.
    /// </summary>
    public static bool Matches(string storedHash, string pin, string salt) =>
        CryptographicOperations.FixedTimeEquals(
            Convert.FromBase64String(storedHash),
            Convert.FromBase64String(Hash(pin, salt)));
}
