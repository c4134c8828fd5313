using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using WeldeRia.Domain.Text;

namespace WeldeRia.Domain.Users;

/// <summary>
/// The two public keys of the developer's recovery key pair:
/// <list type="bullet">
/// <item>the one a *pedido* is <b>sealed</b> to (a P-256 key-agreement key), and</item>
/// <item>the one that <b>signs</b> the code for a request (a P-256 signing key).</item>
/// </list>
/// Only the public points are here; the private halves never ship with the program.
/// </summary>
/// <param name="KeyId">
/// Names the key pair on the wire, so a pedido can say which of them it was sealed to.
/// </param>
public sealed record RescueKeySet(byte KeyId, string SealX, string SealY, string SignX, string SignY)
{
    /// <summary>The key agreement (encrypting) key, a P-256 point over X and Y.</summary>
    public ECDiffieHellman SealKey() => ECDiffieHellman.Create(Parameters(SealX, SealY));

    /// <summary>The signing key, a P-256 point over X and Y.</summary>
    public ECDsa SignKey() => ECDsa.Create(Parameters(SignX, SignY));

    /// <summary>
    /// Only the public point Q is set, so each key made from these parameters can verify or agree
    /// but never sign or decrypt.
    /// </summary>
    private static ECParameters Parameters(string x, string y) => new()
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint { X = Base64Url(x), Y = Base64Url(y) },
    };

    /// <summary>RFC 4648 §5: the base64url alphabet, and nothing to pad.</summary>
    private static byte[] Base64Url(string value)
    {
        // Base64url swaps '+' and '/' for '-' and '_'; they are turned back so the standard
        // decoder accepts the text.
        string standard = value.Replace('-', '+').Replace('_', '/');
        // The decoder wants a multiple of four, so the missing '=' are put back: a 43-character
        // coordinate gets one, making 44.
        return Convert.FromBase64String(standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '='));
    }
}

/// <summary>The key set the program seals to and verifies against.</summary>
public static class RescueKeys
{
    // The developer's PUBLIC points (base64url, no padding), keyId 1.
    public static RescueKeySet Current { get; } = new(1,
        "KmE79wN_u73HZlZN0eceEaW2kJdwzwCIOTsNO8OUmyA",
        "nuy-HIvWTLkPIQ_J4IcWPPsWYIhnRVjzqAhjBKnBxCw",
        "_vrLVow-LiAi7A8GTbtnLw33tJv7ycRshH778pyIgXc",
        "HZ6FvZymiKJ0AHUl5mVHAEXmg8qSC4hebZOr1biQuu0");
}

/// <summary>
/// The request to recover a package license: what a staff member's computer asks for, sealed so
/// that only the holder of the developer's private key can open it.
/// </summary>
/// <param name="BusinessName">
/// What the staff member has on his screen: the label every sale and every cash shift keeps. It is
/// cut back to <see cref="BusinessNameMaxBytes"/> on the way in, counted in bytes like the rest of
/// the request. Empty for a staff member with no package access, who may still ask.
/// </param>
/// <param name="RecoveryNumber">
/// The number the owner wants the code back on - what he typed, reduced to its digits with the plus
/// sign kept in front of them, because the code is answered in a WhatsApp thread. Empty when he
/// gave none.
/// </param>
public sealed record RescueRequest(string RequestId, DateTime CreatedUtc, uint LicenseId,
    string Fingerprint, string BusinessName, string RecoveryNumber)
{
    /// <summary>Format version 1: one request = one sealed pedido.</summary>
    public const byte FormatVersion = 1;

    /// <summary>The longest a business name can go in a request, counted in ENCODED BYTES rather than
    /// characters - the name is free text and Cyrillic or CJK run two or three bytes to a letter.</summary>
    public const int BusinessNameMaxBytes = 60;

    /// <summary>The longest recovery number that goes in a request. A phone with a country code is
    /// shorter, but one pasted in with a tail of punctuation can be longer, so the text is cut back
    /// to this before anything is sealed.</summary>
    public const int RecoveryNumberMaxBytes = 20;

    /// <summary>Personalizes the derivation (RFC 5869): another use of the same shared secret
    /// derives a different key.</summary>
    private const string SealingInfo = "welderia-rescue-request-v1";

    /// <summary>
    /// AES-GCM's standard 96-bit nonce. An all-zero nonce is used, which holds only because every
    /// seal draws a fresh ephemeral key and so a fresh AES key.
    /// </summary>
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    /// <summary>
    /// A fresh request: a random 128-bit identifier and the present time at the second, so the
    /// printed pedido and the sealed blob can only ever agree on it.
    /// </summary>
    public static RescueRequest Create(DateTime nowUtc, int licenseId, string fingerprint,
        string businessName, string recoveryWhatsApp) => new(
        RequestId: Convert.ToHexString(RandomNumberGenerator.GetBytes(TagBytes)).ToLowerInvariant(),
        CreatedUtc: new DateTime(nowUtc.Ticks - nowUtc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc),
        LicenseId: (uint)licenseId,
        Fingerprint: fingerprint.ToUpperInvariant(),
        BusinessName: CutBusinessName(businessName),
        RecoveryNumber: RecoveryNumberOf(recoveryWhatsApp));

    /// <summary>
    /// The name cut back to <see cref="BusinessNameMaxBytes"/>, whole characters only.
    /// </summary>
    public static string CutBusinessName(string? name)
    {
        // Counts UTF-8 bytes while appending, so the result fits the one-byte length in the
        // plaintext.
        StringBuilder fitted = new();
        int bytes = 0;
        // Rune, not char: a surrogate pair with no partner is not a character.
        foreach (Rune rune in (name ?? string.Empty).Trim().EnumerateRunes())
        {
            bytes += rune.Utf8SequenceLength;
            // Stops at the first rune that would overflow; a name of 59 bytes followed by a 3-byte
            // letter ends at 59.
            if (bytes > BusinessNameMaxBytes) break;
            fitted.Append(rune.ToString());
        }
        // A cut can leave a space at the end, so it is trimmed again.
        return fitted.ToString().TrimEnd();
    }

    /// <summary>
    /// What the owner typed, reduced to digits - and to the plus sign in front of them - cut back to
    /// <see cref="RecoveryNumberMaxBytes"/>.
    /// </summary>
    public static string RecoveryNumberOf(string? typed)
    {
        string trimmed = (typed ?? string.Empty).Trim();
        // Only ASCII digits are kept, so "+52 (55) 1234" becomes "+52551234".
        string digits = new(trimmed.Where(char.IsAsciiDigit).ToArray());
        // A lone "+" with no digits becomes empty rather than "+".
        string number = trimmed.StartsWith('+') && digits.Length > 0 ? "+" + digits : digits;
        return number.Length <= RecoveryNumberMaxBytes ? number : number[..RecoveryNumberMaxBytes];
    }

    /// <summary>The sealed blob, grouped into the dashed blocks it is read and typed as.</summary>
    public string Seal(RescueKeySet keys)
    {
        using ECDiffieHellman key = keys.SealKey();
        using ECDiffieHellman mine = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        // The header carries the version, the key id and the 33-byte ephemeral point. It is both
        // mixed into the key derivation and authenticated as associated data, so altering any of
        // it fails decryption.
        byte[] header = [FormatVersion, keys.KeyId, .. Compressed(mine.ExportParameters(includePrivateParameters: false).Q)];
        // Ephemeral-static agreement: the holder of the developer's private key recomputes this
        // secret from the point in the header.
        byte[] secret = mine.DeriveRawSecretAgreement(key.PublicKey);
        byte[] info = [.. Encoding.ASCII.GetBytes(SealingInfo), .. header];
        // Empty salt; the info string binds the 32-byte AES-256 key to this purpose and to this
        // exact header.
        byte[] aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, Array.Empty<byte>(), info);
        byte[] plaintext = Plaintext();
        byte[] cipher = new byte[plaintext.Length];
        byte[] tag = new byte[TagBytes];
        using AesGcm gcm = new(aesKey, TagBytes);
        // The header goes in as associated data: it travels in clear, since the opener needs it to
        // derive the key, but it cannot be changed unnoticed.
        gcm.Encrypt(new byte[NonceBytes], plaintext, cipher, tag, header);
        // Layout read back in this order: 35 header bytes, ciphertext the length of the plaintext,
        // 16-byte tag.
        byte[] blob = [.. header, .. cipher, .. tag];
        return CrockfordBase32.Group(CrockfordBase32.Encode(blob));
    }

    /// <summary>
    /// The request's fields, joined in order: identifier, creation, licence id, fingerprint, then
    /// the name and the recovery number, each with a one-byte length in front. The two are free
    /// text, so the reader knows where each ends by the count it just read - and an absent
    /// recovery number encodes as the single byte 0.
    /// </summary>
    private byte[] Plaintext()
    {
        // These checks guard requests built directly rather than through Create, since each length
        // must fit the single byte written before it.
        byte[] name = Encoding.UTF8.GetBytes(BusinessName);
        // ASCII is enough because RecoveryNumberOf keeps only a plus sign and ASCII digits.
        byte[] recovery = Encoding.ASCII.GetBytes(RecoveryNumber);
        if (name.Length > BusinessNameMaxBytes || recovery.Length > RecoveryNumberMaxBytes)
            throw new InvalidOperationException("The business name or the recovery number is too long for a pedido.");
        // 42 is the fixed part as the capacity guess: 16 id bytes, 4 time, 4 licence, then the
        // fingerprint and two length bytes.
        var bytes = new List<byte>(42 + name.Length + recovery.Length);
        // The 32 hex characters of the id go back to their 16 raw bytes.
        bytes.AddRange(Convert.FromHexString(RequestId));
        // Seconds since 1970 as an unsigned 32-bit count; Create already dropped the sub-second
        // part.
        bytes.AddRange(BigEndian((uint)new DateTimeOffset(CreatedUtc, TimeSpan.Zero).ToUnixTimeSeconds()));
        bytes.AddRange(BigEndian(LicenseId));
        bytes.AddRange(Convert.FromHexString(Fingerprint));
        bytes.Add((byte)name.Length); bytes.AddRange(name);
        bytes.Add((byte)recovery.Length); bytes.AddRange(recovery);
        return bytes.ToArray();
    }

    /// <summary>The value as four big-endian bytes.</summary>
    internal static byte[] BigEndian(uint value)
    {
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>The SEC1 compressed form of the point: 33 bytes.</summary>
    private static byte[] Compressed(ECPoint point)
    {
        // SEC1 compressed form: 0x02 for an even Y and 0x03 for an odd Y, taken from Y's last,
        // least significant, byte.
        byte prefix = (byte)(0x02 | (point.Y![^1] & 1));
        return [prefix, .. point.X!];
    }

    /// <summary>Mensaje listo para pegar en WhatsApp.</summary>
    public string SupportMessage(string pedido)
        => (BusinessName.Length > 0
                ? $"Hola, olvidé mi PIN de propietario en \"{BusinessName}\". Mi pedido de recuperación es:"
                : "Hola, olvidé mi PIN de propietario. Mi pedido de recuperación es:")
           + Environment.NewLine + pedido;
}
