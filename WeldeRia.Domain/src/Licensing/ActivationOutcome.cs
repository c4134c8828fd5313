/*
 * Nine activation outcomes, each pinned to a fixed number, Activated being the zero default.
 */
namespace WeldeRia.Domain.Licensing;

public enum ActivationOutcome
{
    Activated = 0,
    InvalidRequest = 1,
    KeyNotFound = 2,
    KeyRevoked = 3,
    KeyAlreadyActive = 4,
    RateLimited = 5,
    ServerError = 6,
    NoConnection = 7,
    UnexpectedResponse = 8,
}
