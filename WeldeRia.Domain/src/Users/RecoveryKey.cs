using System.Security.Cryptography;
using System.Text;

namespace WeldeRia.Domain.Users;

/// <summary>
/// The key the sign-in screen accepts in place of a PIN.
///
/// Its own format rather than a closed list of strings: a fixed list has to ship with the build, and
/// then a restaurant that lost its printed key could never be given a new one without a release.
///
/// Thirty-two characters with the four that read as other characters removed. Not the familiar
/// 0–9/A–Z: `0 O`, `1 I L` and `U V` are the confusions a key typed from a page meets, so
/// leaving them in is what turns "can't find it" into a support call.
///
/// Each character is drawn uniformly from the alphabet. 28 characters of five bits each is 140 bits.
/// </summary>
public static class RecoveryKey
{
    /// <summary>
    /// Counts alphabet characters only. The formatted key adds six dashes: seven groups, 34
    /// characters.
    /// </summary>
    public const int Length = 28;
    private const int GroupLength = 4;

    /// <summary>
    /// Because I, L and O are absent, Normalize folds them onto digits. U is not folded, so a typed
    /// U breaks the key.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // 32, no I L O U

    public const string IncorrectError = "Clave incorrecta.";

    public static string Generate()
    {
        var characters = new StringBuilder(Length);
        // Because the alphabet size is a power of two, each character is uniform and carries
        // exactly five bits.
        for (var index = 0; index < Length; index++)
            characters.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);

        return Format(characters.ToString());
    }

    /// <summary>
    /// What the sign-in screen shows while someone types: the separators already there, the characters
    /// not. Kept next to <see cref="Format"/> so the two can never disagree about where a group ends.
    /// </summary>
    public static string Mask(string shown) => new(shown.Select(character => character == '-' ? '-' : '•').ToArray());

    public static string Format(string body)
    {
        var grouped = new StringBuilder(Length + Length / GroupLength);
        // No validation happens here. A body whose length is not a multiple of four ends with a
        // shorter group.
        for (var start = 0; start < body.Length; start += GroupLength)
        {
            // Dashes go only between groups, never at either end.
            if (start > 0) grouped.Append('-');
            grouped.Append(body, start, Math.Min(GroupLength, body.Length - start));
        }

        return grouped.ToString();
    }

    /// <summary>
    /// The key as typed, cleaned up into the canonical form, or null if it cannot be one.
    ///
    /// This does not decide whether a typed key is *right* — that is <see cref="Matches"/>, against a
    /// hash. Here only: spaces and dashes are dropped, letters go to capitals, I and L are folded onto
    /// 1 and O onto 0, and a character the alphabet cannot contain breaks the key.
    /// </summary>
    public static string? Normalize(string? typed)
    {
        // Empty input survives the loop and fails the final length check.
        if (typed is null) return null;

        var characters = new StringBuilder(Length);
        foreach (var raw in typed)
        {
            // Spaces and dashes are skipped anywhere, so both the printed form and an unbroken run
            // are accepted.
            if (char.IsWhiteSpace(raw) || raw == '-') continue;

            char character;
            switch (char.ToUpperInvariant(raw))
            {
                // Folding happens after upper-casing, so lowercase i, l and o fold too.
                case 'I' or 'L': character = '1'; break;
                case 'O': character = '0'; break;
                default: character = char.ToUpperInvariant(raw); break;
            }

            // Any character outside the alphabet rejects the whole key at once.
            if (!Alphabet.Contains(character, StringComparison.Ordinal)) return null;
            characters.Append(character);
        }

        // The length is checked after filtering, so 27 or 29 real characters return null.
        return characters.Length == Length ? characters.ToString() : null;
    }

    /// <summary>
    /// A fast hash, and that is deliberate rather than an oversight.
    ///
    /// The PIN needs PBKDF2 because it has only ten thousand possible values. A key has 140 random
    /// bits, far past anything that can be guessed online or offline, so making each attempt slow
    /// would buy nothing and would only stall the sign-in screen.
    /// </summary>
    public static string Hash(string key)
    {
        // Hashing the normalized body means the printed and typed forms of one key give the same
        // hash. Input that is not a key throws.
        var body = Normalize(key) ?? throw new ArgumentException("Not a recovery key.", nameof(key));
        // ASCII encoding covers it because the body holds only alphabet characters.
        return Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(body)));
    }

    public static bool Matches(string storedHash, string typed)
    {
        // Malformed input returns false instead of throwing. Only a stored hash that is not base64
        // can throw.
        var body = Normalize(typed);
        return body is not null
            && CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(storedHash),
                SHA256.HashData(Encoding.ASCII.GetBytes(body)));
    }
}
