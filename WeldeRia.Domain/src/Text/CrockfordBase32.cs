using System.Text;

namespace WeldeRia.Domain.Text;

/// <summary>
/// Crockford's base32: the ten digits and the letters minus I, L, O and U, which are too easy to misread.
/// </summary>
/// <remarks>
/// Case, hyphens and white space are ignored when reading, and I, L and O
/// read as 1, 1 and 0, so a code written out by hand still reads.
/// </remarks>
public static class CrockfordBase32
{
    private const int GroupLength = 4;

    /// <summary>
    /// Index in this string is the 5-bit value; Decode relies on the same order.
    /// </summary>
    private const string CodeChars = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        // Five bits per character, rounded up: 2 bytes are 16 bits, (16+4)/5 = 4 characters.
        var builder = new StringBuilder((bytes.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;

        foreach (var value in bytes)
        {
            // After the mask below at most 4 bits are carried over, so the buffer never exceeds 12
            // bits and cannot overflow.
            buffer = (buffer << 8) | value;
            bits += 8;

            while (bits >= 5)
            {
                builder.Append(CodeChars[(buffer >> (bits - 5)) & 0x1F]);
                bits -= 5;
            }

            // Keeps only the bits not yet written, so the buffer stays small across long inputs.
            buffer &= (1 << bits) - 1;
        }

        if (bits > 0)
        {
            // The last partial group is padded with zero bits on the right; 1 byte (8 bits) gives
            // 2 characters, the second holding 3 bits and 2 zeros.
            builder.Append(CodeChars[(buffer << (5 - bits)) & 0x1F]);
        }

        return builder.ToString();
    }

    /// <returns>The bytes, or null when the text contains a character that is not an alphabet character.</returns>
    public static byte[]? Decode(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var bytes = new List<byte>(text.Length * 5 / 8);
        var buffer = 0;
        var bits = 0;

        foreach (var character in text)
        {
            if (character == '-' || char.IsWhiteSpace(character))
            {
                continue;
            }

            // Hand-written look-alikes map to the digits they resemble; U stays out of the
            // alphabet and is refused below.
            var value = char.ToUpperInvariant(character) switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                var ordinary => ordinary
            };

            var index = CodeChars.IndexOf(value, StringComparison.Ordinal);
            if (index < 0)
            {
                return null;
            }

            buffer = (buffer << 5) | index;
            bits += 5;

            // A single 5-bit step adds at most one byte, since at most 7 bits were held before it.
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
                buffer &= (1 << bits) - 1;
            }
        }

        // Leftover bits must be padding — fewer than five and all zero —
        // or the text does not come from whole bytes.
        if (bits >= 5 || buffer != 0)
        {
            return null;
        }

        return bytes.ToArray();
    }

    /// <returns>Hyphen-separated groups of four.</returns>
    public static string Group(string text)
    {
        // One hyphen per full group at most: 12 characters give "XXXX-XXXX-XXXX" in 14.
        var builder = new StringBuilder(text.Length + text.Length / GroupLength);
        for (var index = 0; index < text.Length; index += GroupLength)
        {
            if (index > 0)
            {
                builder.Append('-');
            }

            builder.Append(text, index, Math.Min(GroupLength, text.Length - index));
        }

        return builder.ToString();
    }
}
