namespace WeldeRia.Domain.Pricing;

using System.Globalization;

/// <summary>
/// One rule for a price the cashier changes by hand at sale time.
/// </summary>
public static class ChangedPriceRule
{
    /// <param name="price">The new price, rounded; <c>null</c> when nothing was asked.</param>
    /// <returns>What is wrong with the new price, or <c>null</c> when it is good.</returns>
    public static string? DescribeProblem(decimal? price)
    {
        if (!price.HasValue)
        {
            return "Escribe el precio";
        }

        // The price is rounded before the check, so 0.004 rounds to 0 and is rejected even though
        // it is above 0.
        return SalePricing.RoundMoney(price.Value) > 0 ? null : "El precio tiene que ser mayor a 0";
    }

    /// <summary>Whether the cashier may change this product's price at all.</summary>
    public static bool CanChange(bool isMiscellaneous, decimal? amountAsked) =>
        !isMiscellaneous && !amountAsked.HasValue;

    /// <param name="price">The price the cashier wrote.</param>
    /// <param name="unchangedPrice">The price the product has without it.</param>
    /// <returns>
    /// The rounded new price, or <c>null</c> when nothing is asked or the rounded price equals the
    /// unchanged one.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">The price is not a price.</exception>
    public static decimal? Normalize(decimal? price, decimal unchangedPrice)
    {
        if (!price.HasValue)
        {
            return null;
        }

        // A price that DescribeProblem would answer with a message throws here instead of coming
        // back.
        if (DescribeProblem(price) is not null)
        {
            throw new ArgumentOutOfRangeException(nameof(price));
        }

        var rounded = SalePricing.RoundMoney(price.Value);
        // A price that rounds to the unchanged one counts as no change: 10.004 against 10.00 gives
        // null. The unchanged price is compared as given, without rounding.
        return rounded == unchangedPrice ? null : rounded;
    }

    /// <summary>The list price the cashier changes it from: "Precio de lista: {0}".</summary>
    public static string ListPriceText(decimal price, CultureInfo culture) =>
        $"Precio de lista: {price.ToString("N2", culture)}";
}
