/*
 * Three sale discount kinds with fixed numbers, Percentage being zero.
 */
namespace WeldeRia.Domain.Pricing;

public enum SaleDiscountKind
{
    Percentage = 0,
    Amount = 1,
    TotalToCharge = 2,
}
