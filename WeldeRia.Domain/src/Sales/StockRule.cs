/*
 * Three stock rules with fixed numbers, Enforced being the zero default.
 */
namespace WeldeRia.Domain.Sales;

public enum StockRule
{
    Enforced = 0,
    MayGoNegative = 1,
    Untracked = 2,
}
