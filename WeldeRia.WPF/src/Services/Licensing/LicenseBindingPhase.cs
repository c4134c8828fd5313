namespace WeldeRia.WPF.Services.Licensing;

/// <summary>
/// The generations of what a licence token binds, in the order they came. A verifier is told the
/// newest generation its caller understands; a token of a later one is refused.
/// </summary>
public enum LicenseBindingPhase
{
    /// <summary>Tokens bound to a machine and a product, whose expiry date is checked.</summary>
    ExpirySemantics,
}
