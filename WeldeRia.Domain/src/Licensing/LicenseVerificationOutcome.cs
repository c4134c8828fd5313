/*
 * License verification outcomes with fixed numbers; Valid is the zero default.
 */
namespace WeldeRia.Domain.Licensing;

public enum LicenseVerificationOutcome
{
    Valid = 0,
    BadFormat = 1,
    BadSignature = 2,
    WrongMachine = 3,
    WrongProduct = 4,
    UnknownKeyId = 5,
    Expired = 6,
}
