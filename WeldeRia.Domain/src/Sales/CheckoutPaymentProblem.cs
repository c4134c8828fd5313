/*
 * Checkout payment problems with fixed numbers; None is the zero default.
 */
namespace WeldeRia.Domain.Sales;

public enum CheckoutPaymentProblem
{
    None = 0,
    Short = 1,
    NonCashOverTotal = 2,
    ChangeOverLimit = 3,
}
