using System.Text.Json;
using WeldeRia.Domain.Licensing;

namespace WeldeRia.WPF.Services.Licensing;

/// <summary>
/// Checks a licence token offline: two base64url parts joined by a dot, a JSON payload naming the
/// key it was signed with (<c>kid</c>), and the signature over the payload.
/// </summary>
/// <remarks>
/// A token is accepted only when it is signed by a key this build trusts. This build trusts no
/// key, so every token is refused: one that does not parse as
/// <see cref="LicenseVerificationOutcome.BadFormat"/>, any other as
/// <see cref="LicenseVerificationOutcome.UnknownKeyId"/>.
/// </remarks>
public static class LicenseTokenVerifier
{
    /// <summary>Verifies <paramref name="token"/> for this machine at <paramref name="now"/>.</summary>
    /// <param name="token">The token as pasted or as the activation service sent it.</param>
    /// <param name="fingerprint">This machine's <see cref="MachineFingerprint.Current"/>.</param>
    /// <param name="now">The time its expiry is compared with.</param>
    /// <param name="maxPhase">The newest binding generation the caller understands.</param>
    public static LicenseVerification Verify(string token, string fingerprint, DateTimeOffset now,
        LicenseBindingPhase maxPhase)
    {
        // No key is trusted, so whatever key a token names is unknown and its signature is never
        // looked at; no token reaches the machine, product, phase or expiry checks.
        return new LicenseVerification(ReadKeyId(token) is null
            ? LicenseVerificationOutcome.BadFormat
            : LicenseVerificationOutcome.UnknownKeyId);
    }

    /// <summary>The payload's key id, or null when the token is not two base64url parts with a JSON payload.</summary>
    private static string? ReadKeyId(string? token)
    {
        var parts = token?.Trim().Split('.');
        if (parts is not { Length: 2 } || parts[0].Length == 0 || parts[1].Length == 0)
            return null;

        try
        {
            using var payload = JsonDocument.Parse(FromBase64Url(parts[0]));
            FromBase64Url(parts[1]);
            return payload.RootElement.ValueKind == JsonValueKind.Object
                && payload.RootElement.TryGetProperty("kid", out var kid)
                && kid.ValueKind == JsonValueKind.String
                ? kid.GetString()
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Decodes base64url text (no padding, '-' and '_').</summary>
    private static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
