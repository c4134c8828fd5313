/*
 * Activation input kinds with fixed numbers, Unrecognised being the zero default.
 */
namespace WeldeRia.Domain.Licensing;

public enum ActivationInputKind
{
    Unrecognised = 0,
    ActivationKey = 1,
    LicenseToken = 2,
}
