/*
 * Promotion choices with fixed numbers; None is the zero default.
 */
namespace WeldeRia.Domain.Licensing;

public enum ProPromotion
{
    None = 0,
    MesDeLocura = 1,
    BlackFriday = 2,
}
