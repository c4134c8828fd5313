/*
 * Three license states with fixed numbers, Trial being the zero default.
 */
namespace WeldeRia.Domain.Licensing;

public enum LicenseState
{
    Trial = 0,
    TrialExpired = 1,
    Pro = 2,
}
