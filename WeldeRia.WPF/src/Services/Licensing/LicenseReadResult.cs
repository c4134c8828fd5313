using WeldeRia.Domain.Licensing;

namespace WeldeRia.WPF.Services.Licensing;

/// <summary>What one read of the persisted licence material found.</summary>
/// <param name="Anchor">The trial start the previous run recorded, or <c>null</c> when none was found.</param>
/// <param name="LicenseToken">The purchased licence token left on disk, or <c>null</c> when none was found.</param>
/// <param name="HasValidLicense">Whether the material holds a genuine licence bound to this machine.</param>
/// <param name="NeedsRepair">
/// Whether either part could not be read for a reason that is not a harmless absence — corrupt material, or a stored
/// file the operating system refuses to read back.
/// </param>
public readonly record struct LicenseReadResult(TrialAnchor? Anchor, string? LicenseToken, bool HasValidLicense, bool NeedsRepair);
