namespace WeldeRia.Domain.Pricing;

using WeldeRia.Domain.Models;

/// <summary>
/// A wholesale price and the quantity from which it applies.
/// </summary>
/// <param name="Price">The price the buyer pays per unit, once it is in force.</param>
/// <param name="MinQuantity">The quantity from which the price is in force.</param>
public readonly record struct WholesaleTier(decimal Price, decimal MinQuantity);

/// <summary>
/// Whether wholesale prices apply to a sale at all, and from which quantity.
/// </summary>
/// <param name="MinQuantity">The catalogue's quantity from which wholesale prices apply; a product's
/// own <c>WholesaleMinQuantity</c> overrides it.</param>
public readonly record struct WholesalePricingPolicy(bool IsEnabled, int MinQuantity);

public static class SalePricing
{
    /// <param name="product">The product being sold.</param>
    /// <param name="quantity">The quantity on the line; <c>null</c> while it is empty.</param>
    /// <param name="policy">Whether wholesale prices apply to this sale, and from when.</param>
    /// <returns>The per-unit price for that quantity: the wholesale price from the product's own
    /// wholesale minimum quantity, or its catalogue minimum for a product without one, when the
    /// quantity reaches it and the price is above zero; otherwise the unchanged unit price.</returns>
    public static decimal ResolveUnitPrice(Product product, decimal? quantity, WholesalePricingPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(product);
        // An empty quantity gives a price of 0, not the unit price.
        return quantity is { } quantity_
            ? UnitPriceFor(product.UnitPrice, TierFor(product, policy), quantity_)
            : 0m;
    }

    /// <summary>The product's wholesale tier under this policy — <c>null</c> when the sale is retail,
    /// or when the product has no price to apply at its wholesale minimum quantity.</summary>
    public static WholesaleTier? TierFor(Product product, WholesalePricingPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(product);

        // With the policy off, or no wholesale minimum, the sale is retail and has no tier.
        if (!policy.IsEnabled ||
            WholesaleMinimumOf(product, policy.MinQuantity) is not { } minQuantity)
        {
            return null;
        }

        return new WholesaleTier(product.WholesalePrice, minQuantity);
    }

    /// <summary>
    /// The product's wholesale minimum quantity — its own, when it carries one, else the
    /// catalogue's. <c>null</c> for a product without a wholesale price, or one sold in bulk
    /// that carries no minimum of its own.
    /// </summary>
    public static decimal? WholesaleMinimumOf(Product product, int catalogueMinimum)
    {
        ArgumentNullException.ThrowIfNull(product);
        return WholesaleMinimumOf(product.WholesalePrice, product.WholesaleMinQuantity, product.SoldBy, catalogueMinimum);
    }

    /// <summary>
    /// The same, from the product's values.
    /// </summary>
    public static decimal? WholesaleMinimumOf(decimal wholesalePrice, decimal? ownMinimum, SoldBy soldBy, int catalogueMinimum)
    {
        if (wholesalePrice <= 0)
        {
            return null;
        }

        // A product's own minimum wins, even for bulk. A bulk product without one gets no
        // wholesale price instead of the catalogue minimum.
        return ownMinimum ?? (soldBy == SoldBy.Bulk ? null : catalogueMinimum);
    }

    /// <summary>The per-unit price for a quantity, against the line's snapshot tier; <c>null</c> — or a
    /// quantity below <see cref="WholesaleTier.MinQuantity"/> — keeps the unit price.</summary>
    public static decimal UnitPriceFor(decimal unitPrice, WholesaleTier? tier, decimal quantity) =>
        tier is { } tier_ && quantity >= tier_.MinQuantity ? tier_.Price : unitPrice;

    /// <summary>
    /// Whether the wholesale price is what the quantity pays under this policy.
    /// </summary>
    public static bool IsWholesaleApplied(Product product, decimal? quantity, WholesalePricingPolicy policy) =>
        quantity is { } quantity_ && TierFor(product, policy) is { } tier && quantity_ >= tier.MinQuantity;

    /// <summary>The line total: quantity times <see cref="ResolveUnitPrice"/>, rounded to whole
    /// cents.</summary>
    public static decimal ResolveLineTotal(Product product, decimal? quantity, WholesalePricingPolicy policy)
    {
        // Rounded after multiplying: 1.5 units at 3.33 is 4.995, which rounds to 5.00.
        return quantity is { } quantity_ ? RoundMoney(quantity_ * ResolveUnitPrice(product, quantity_, policy)) : 0m;
    }

    /// <summary>
    /// The quantity that <paramref name="amount"/> buys at <paramref name="unitPrice"/>, rounded to
    /// three decimals; 0 when there is no amount or no price.
    /// </summary>
    public static decimal QuantityForAmount(decimal amount, decimal unitPrice) =>
        QuantityForAmount(amount, unitPrice, null);

    /// <summary>
    /// The same, paying the wholesale price when the quantity <paramref name="amount"/> buys at it
    /// reaches the tier's minimum. <c>null</c> keeps the plain rule.
    /// </summary>
    public static decimal QuantityForAmount(decimal amount, decimal unitPrice, WholesaleTier? tier)
    {
        if (amount <= 0)
        {
            return 0m;
        }

        // A tier price at or below 0 is skipped, which also keeps the division away from zero.
        if (tier is { } tier_ && tier_.Price > 0)
        {
            // Example: 100 with a tier of 8 from 10 units buys 12.5 units at the wholesale price.
            // Had it bought fewer than 10, the unit price would apply instead.
            var wholesale = decimal.Round(amount / tier_.Price, 3, MidpointRounding.AwayFromZero);
            if (wholesale >= tier_.MinQuantity)
            {
                return wholesale;
            }
        }

        // With no unit price the amount buys nothing, and no division is made.
        return unitPrice > 0 ? decimal.Round(amount / unitPrice, 3, MidpointRounding.AwayFromZero) : 0m;
    }

    /// <summary>
    /// A monetary amount rounded to whole cents, midpoints away from zero.
    /// </summary>
    public static decimal RoundMoney(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The change to hand back — the part of the money received above the total due; <c>0</c> when
    /// the total is paid exactly or anything was given below it.
    /// </summary>
    public static decimal ResolveChange(decimal amountReceived, decimal saleTotal) =>
        amountReceived > saleTotal ? amountReceived - saleTotal : 0m;
}
