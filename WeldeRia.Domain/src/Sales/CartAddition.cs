using WeldeRia.Domain.Models;
using WeldeRia.Domain.Text;

namespace WeldeRia.Domain.Sales;

/// <summary>What a cashier's attempt to add another of a product to the cart comes to.</summary>
public static class CartAddition
{
    /// <summary>
    /// A line cannot step past this quantity; the limit is also shown to the cashier.
    /// </summary>
    const decimal MaximumPerLine = 99_999m;

    /// <param name="isActive">Whether the product is on sale; an inactive one is refused.</param>
    /// <param name="stock">How much of it there is to sell.</param>
    /// <param name="quantityInCart">How many of it the cart already has, null when there are none.</param>
    /// <param name="soldBy">How the product is sold; a bulk one is weighed, so its quantity is asked rather than stepped.</param>
    /// <param name="rule">Whether the cart may add past its stock.</param>
    /// <param name="stockConfirmed">
    /// Whether the cashier has already chosen to go past the stock, so the
    /// check is only asked once.
    /// </param>
    public static CartAdditionOutcome Decide(
        bool isActive,
        decimal stock,
        decimal? quantityInCart,
        SoldBy soldBy = SoldBy.Unit,
        StockRule rule = StockRule.Enforced,
        bool stockConfirmed = false)
    {
        // Inactive is checked first, so it wins even over an out-of-stock product.
        if (!isActive)
        {
            return CartAdditionOutcome.Inactive;
        }

        // Under MayGoNegative an empty product still goes on to be added, asking for confirmation
        // below.
        if (rule == StockRule.Enforced && !HasStockToSell(stock, soldBy))
        {
            return CartAdditionOutcome.OutOfStock;
        }

        // Bulk has no fixed step, so the first one opens the quantity box
        // and a second tap edits the quantity rather than adding 1 to it.
        if (soldBy == SoldBy.Bulk)
        {
            return quantityInCart.HasValue
                ? CartAdditionOutcome.EditQuantity
                : CartAdditionOutcome.AskQuantity;
        }

        // A null cart quantity counts as none, so the first tap makes a quantity of 1.
        var resulting = (quantityInCart ?? 0m) + 1m;
        if (resulting > MaximumPerLine)
        {
            return CartAdditionOutcome.MaximumReached;
        }

        // Only a line already in the cart can reach its stock here; a new line already passed
        // HasStockToSell.
        if (rule == StockRule.Enforced && quantityInCart.HasValue
            && !CartQuantity.CanIncrease(quantityInCart, stock, StockRule.Enforced))
        {
            return CartAdditionOutcome.StockLimitReached;
        }

        // Going past the stock is the store's call: ask once before going
        // through with it.
        if (rule == StockRule.MayGoNegative && resulting > stock && !stockConfirmed)
        {
            return CartAdditionOutcome.ConfirmSellingWithoutStock;
        }

        return quantityInCart.HasValue
            ? CartAdditionOutcome.IncreasedQuantity
            : CartAdditionOutcome.NewLine;
    }

    /// <returns>
    /// Whether a product with this much stock can be sold at all: from one whole
    /// unit up, or any of a bulk one, since it is weighed rather than counted.
    /// </returns>
    public static bool HasStockToSell(decimal stock, SoldBy soldBy = SoldBy.Unit) =>
        soldBy == SoldBy.Bulk ? stock > 0m : stock >= 1m;

    /// <returns>True when the product could not be added, and the cart holds what it did before.</returns>
    public static bool IsRefusal(CartAdditionOutcome outcome) =>
        outcome is CartAdditionOutcome.Inactive
            or CartAdditionOutcome.OutOfStock
            or CartAdditionOutcome.StockLimitReached
            or CartAdditionOutcome.MaximumReached;

    /// <returns>The line the cashier sees when the product could not be added, naming the product and the limit.</returns>
    /// <remarks>
    /// The maximum is written with the given format provider, or with the
    /// current culture when none is given.
    /// </remarks>
    public static string Describe(
        CartAdditionOutcome outcome,
        string productName,
        decimal stock,
        IFormatProvider? provider = null)
    {
        provider ??= System.Globalization.CultureInfo.CurrentCulture;

        return outcome switch
        {
            CartAdditionOutcome.Inactive =>
                $"\"{productName}\" está inactivo y no se puede vender",

            CartAdditionOutcome.OutOfStock =>
                $"\"{productName}\" no tiene stock",

            CartAdditionOutcome.StockLimitReached =>
                $"Ya agregaste todo el stock de \"{productName}\" ({Plural.Count((int)stock, "unidad", "unidades")})",

            CartAdditionOutcome.MaximumReached =>
                $"\"{productName}\" ya tiene la cantidad máxima por línea ({MaximumPerLine.ToString("N0", provider)})",

            _ => string.Empty
        };
    }
}
