/*
 * Nine cart-addition outcomes with fixed numbers, NewLine being the zero default.
 */
namespace WeldeRia.Domain.Sales;

public enum CartAdditionOutcome
{
    NewLine = 0,
    IncreasedQuantity = 1,
    AskQuantity = 2,
    EditQuantity = 3,
    Inactive = 4,
    OutOfStock = 5,
    StockLimitReached = 6,
    ConfirmSellingWithoutStock = 7,
    MaximumReached = 8,
}
