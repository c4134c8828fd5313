namespace WeldeRia.Domain.Licensing;

/// <summary>
/// A short activation code that can be typed by hand, with a checksum that
/// catches typing mistakes.
/// </summary>
public static class ActivationKey
{
    /// <summary>
    /// Base32 without I, L, O and U.
    ///
    /// Letters that look like digits (I/1, O/0, L/1) are left out and mapped
    /// to those digits when read.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>11 random characters and one character of checksum.</summary>
    private const int BodyLength = 12;
    /// <summary>
    /// The characters that feed the checksum; the twelfth is the checksum itself.
    /// </summary>
    private const int RandomLength = 11;
    private const string Prefix = "ZRN";

    /// <summary>
    /// Characters per printed group.
    /// </summary>
    private const int GroupLength = 4;

    /// <summary>
    /// The key's own characters out of whatever was typed or read, or
    /// <c>null</c> when what was read is simply not one.
    ///
    /// Whitespace and dashes are ignored, case is folded, I and L are read as 1
    /// and O as 0, and the prefix is optional.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (input is null)
        {
            return null;
        }

        var sb = new System.Text.StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (char.IsWhiteSpace(c) || c == '-')
            {
                continue;
            }

            sb.Append(char.ToUpperInvariant(c) switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                var other => other,
            });
        }
        var body = sb.ToString();

        // The prefix is accepted but not required.
        if (body.Length == Prefix.Length + BodyLength
            && body.StartsWith(Prefix, StringComparison.Ordinal))
        {
            body = body[Prefix.Length..];
        }

        if (body.Length != BodyLength)
        {
            return null;
        }

        foreach (var c in body)
        {
            // Rejects U and anything outside the alphabet before the checksum, which relies on
            // IndexOf finding every character.
            if (!Alphabet.Contains(c, StringComparison.Ordinal))
            {
                return null;
            }
        }

        // Returns the twelve-character body without prefix or dashes, ready for Format.
        return Checksum(body.AsSpan(0, RandomLength)) == body[RandomLength] ? body : null;
    }

    /// <summary>
    /// Whether <paramref name="input"/> is a valid key.
    /// </summary>
    public static bool IsKey(string? input) => Normalize(input) is not null;

    /// <summary>The prefix followed by the body in groups of four, separated by dashes.</summary>
    public static string Format(string body)
    {
        // Format("ABCD1234WXYZ") gives "ZRN-ABCD-1234-WXYZ".
        var sb = new System.Text.StringBuilder(Prefix);
        for (var i = 0; i < body.Length; i += GroupLength)
        {
            sb.Append('-').Append(body, i, Math.Min(GroupLength, body.Length - i));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The last body character, derived from the eleven before it.
    ///
    /// Weighted by position because a sum without the weights cannot notice a
    /// swap of two characters.
    /// </summary>
    private static char Checksum(ReadOnlySpan<char> random)
    {
        var sum = 0;
        for (var i = 0; i < random.Length; i++)
        {
            // Weights run 1 to 11, so swapping two different characters changes the sum.
            sum += (i + 1) * Alphabet.IndexOf(random[i]);
        }
        // The sum is reduced modulo 32 to pick one alphabet character.
        return Alphabet[sum % Alphabet.Length];
    }
}
