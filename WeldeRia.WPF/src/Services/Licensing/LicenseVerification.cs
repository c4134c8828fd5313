using WeldeRia.Domain.Licensing;

namespace WeldeRia.WPF.Services.Licensing;

/// <summary>What a licence token carries once its signature has been checked.</summary>
/// <param name="LicenseId">The licence the token was issued for.</param>
public sealed record LicenseClaims(int LicenseId);

/// <summary>The answer of <see cref="LicenseTokenVerifier.Verify"/>.</summary>
/// <param name="Outcome">Whether the token is accepted and, when not, why.</param>
/// <param name="Claims">What the token carries; null unless <paramref name="Outcome"/> is Valid.</param>
public sealed record LicenseVerification(LicenseVerificationOutcome Outcome, LicenseClaims? Claims = null);
