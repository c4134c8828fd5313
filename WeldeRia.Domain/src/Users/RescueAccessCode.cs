using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WeldeRia.Domain.Text;

namespace WeldeRia.Domain.Users;

/// <summary>
/// The recovery code, as the staff member's computer reads it: a key id and the developer's
/// signature over the pedido's request id, its licence id and the machine fingerprint.
/// </summary>
public static class RescueAccessCode
{
    /// <summary>What the package's password box says when the code does not open.</summary>
    public const string IncorrectError = "Código de acceso incorrecto.";

    /// <summary>Personalizes the signature, so a signature for a pedido is no signature over anything else.</summary>
    private const string Context = "welderia-rescue-access-v1";

    private const int SignatureBytes = 64;

    /// <summary>
    /// Whether the typed code is the one for this pedido. The code is read as typed or, failing
    /// that, as the longest run of dashed blocks inside the text.
    /// </summary>
    public static bool Verify(string typed, RescueRequest request, string fingerprint, RescueKeySet keys)
    {
        // The code is first decoded exactly as typed; only when that fails is the longest dashed
        // run searched for in the surrounding text.
        byte[]? block = CrockfordBase32.Decode(typed) ?? CrockfordBase32.Decode(LongestGroupRun(typed));
        // Exactly one key-id byte and a 64-byte P-256 signature, which is r followed by s; a code
        // made for a different key id is refused before any cryptography runs.
        if (block is null || block.Length != 1 + SignatureBytes || block[0] != keys.KeyId) return false;

        byte[] fingerprintBytes;
        // A fingerprint that is not hex counts as a wrong code rather than an error.
        try { fingerprintBytes = Convert.FromHexString(fingerprint); }
        catch (FormatException) { return false; }

        byte[] signed = BuildSigned(request, fingerprintBytes);

        using ECDsa key = keys.SignKey();
        // Only the request id, the licence and this machine's fingerprint are signed, so a code
        // opens one pedido on one machine.
        return key.VerifyData(signed, block.AsSpan(1), HashAlgorithmName.SHA256);
    }

    private static byte[] BuildSigned(RescueRequest request, byte[] fingerprint)
    {
        var bytes = new List<byte>();
        // The context prefix keeps this signature from matching any other message signed with the
        // same key.
        bytes.AddRange(Encoding.ASCII.GetBytes(Context));
        bytes.AddRange(Convert.FromHexString(request.RequestId));
        bytes.AddRange(RescueRequest.BigEndian(request.LicenseId));
        bytes.AddRange(fingerprint);
        return bytes.ToArray();
    }

    /// <summary>
    /// The longest run of at least nine dash-separated blocks of up to four characters in the text,
    /// for a code pasted together with the message around it.
    /// </summary>
    private static string? LongestGroupRun(string? text)
        => text is null ? null
            : Regex.Matches(text, @"[0-9A-Za-z]{1,4}(?:-[0-9A-Za-z]{1,4}){8,}")
                .Select(match => match.Value).MaxBy(run => run.Length);
}
