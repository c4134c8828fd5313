/*
 * Checkout stock problems; no None member, so zero is ProductNoLongerExists.
 */
namespace WeldeRia.Domain.Sales;

public enum CheckoutStockProblem
{
    ProductNoLongerExists = 0,
    NotEnoughStock = 1,
    QuantityNotUsable = 2,
}
