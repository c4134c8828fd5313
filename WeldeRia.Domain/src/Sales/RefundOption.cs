/*
 * Four refund options with fixed numbers, Cash being the zero default.
 */
namespace WeldeRia.Domain.Sales;

public enum RefundOption
{
    Cash = 0,
    Card = 1,
    Transfer = 2,
    Debt = 3,
}
