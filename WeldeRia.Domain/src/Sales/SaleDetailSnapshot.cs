using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// The values a sale line must keep once it is written. A product
/// can change afterwards; the amounts on a registered sale cannot.
/// </summary>
public static class SaleDetailSnapshot
{
    /// <summary>
    /// Builds the line a sale records: quantity, the resolved unit price, the
    /// line total, and the product's unit cost. Miscellaneous lines have no
    /// product: use <see cref="CreateMiscellaneous"/> for those.
    /// </summary>
    /// <param name="amountAsked">
    /// The line total as the cashier asked for it. It replaces price times
    /// quantity and no line discount applies to it.
    /// </param>
    /// <param name="changedUnitPrice">
    /// The price the cashier overrode it with. An asked amount
    /// drops it; otherwise it replaces the resolved price, and the product's
    /// own unit price is recorded beside it.
    /// </param>
    public static SaleDetail Create(
        Product currentProduct,
        decimal quantity,
        WholesalePricingPolicy wholesalePolicy,
        decimal? amountAsked = null,
        LineDiscount? discount = null,
        decimal? changedUnitPrice = null,
        int? priceChangeAuthorizedById = null)
    {
        ArgumentNullException.ThrowIfNull(currentProduct);
        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }
        // An asked amount discards any price override before the override is checked.
        changedUnitPrice = amountAsked is not null ? null : changedUnitPrice;
        if (changedUnitPrice is not null)
        {
            if (ChangedPriceRule.DescribeProblem(changedUnitPrice) is not null)
            {
                throw new ArgumentOutOfRangeException(nameof(changedUnitPrice));
            }
            // The override is kept rounded, so Price and LineTotal are built from the same money
            // value.
            changedUnitPrice = SalePricing.RoundMoney(changedUnitPrice.Value);
        }
        // An override skips wholesale resolution entirely.
        var unitPrice = changedUnitPrice
            ?? SalePricing.ResolveUnitPrice(currentProduct, quantity, wholesalePolicy);
        var listTotal = amountAsked ?? SalePricing.RoundMoney(unitPrice * quantity);
        // An asked amount already is the settled price: no line discount on it.
        var total = amountAsked is null && discount is not null
            ? Discounts.DiscountedLineTotal(quantity, unitPrice, discount)
            : listTotal;
        // A discount that removes nothing records no name or percentage.
        var discounted = total < listTotal;
        return new SaleDetail
        {
            ProductId = currentProduct.Id,
            ProductName = currentProduct.ProductName,
            Price = unitPrice,
            ListUnitPrice = changedUnitPrice is null ? null : currentProduct.UnitPrice,
            PriceChangeAuthorizedById = changedUnitPrice is null ? null : priceChangeAuthorizedById,
            UnitCost = currentProduct.CostPrice,
            Quantity = quantity,
            LineTotal = total,
            LineDiscount = listTotal - total,
            DiscountPercentage = discounted && discount!.Kind == LineDiscountKind.Percentage
                ? discount.Value : null,
            DiscountName = discounted ? discount!.Name : null
        };
    }

    /// <summary>
    /// Builds a miscellaneous line: an off-catalogue piece keyed
    /// by its name, sold once, with no product and no unit cost.
    /// </summary>
    public static SaleDetail CreateMiscellaneous(
        string name, decimal quantity, decimal price, LineDiscount? discount = null,
        decimal? amountAsked = null)
    {
        // The wholesale policy built with false and 0 is passed so the miscellaneous price stays
        // as given.
        var detail = Create(
            MiscellaneousLine.AsProduct(name, price, MiscellaneousLine.SoldByFor(quantity)),
            quantity, new WholesalePricingPolicy(false, 0), amountAsked, discount);
        // Cleared after Create, which needs a product to build the line.
        detail.ProductId = null;
        detail.UnitCost = null;
        return detail;
    }

    /// <summary>
    /// The sale discount: spreads the note's discount over the
    /// lines and removes each line's share from its total. The share is
    /// recorded per line; the total removed is returned.
    /// </summary>
    public static decimal ApplySaleDiscount(
        IReadOnlyList<SaleDetail> details, SaleDiscount discount)
    {
        ArgumentNullException.ThrowIfNull(details);
        // The discount is measured on the line totals as they stand, after line discounts.
        var total = Discounts.SaleDiscountAmount(details.Sum(detail => detail.LineTotal), discount);
        var shares = Discounts.Allocate(total, details.Select(detail => detail.LineTotal).ToList());
        for (var index = 0; index < details.Count; index++)
        {
            details[index].SaleDiscountShare = shares[index];
            // Shares come from the same totals in the same order, so index i matches line i.
            details[index].LineTotal -= shares[index];
        }
        return total;
    }

    /// <summary>
    /// The cash rounding: spreads the note's rounding over the
    /// lines and adds each line's share to its total, so every product
    /// amount tallies with what stays on file.
    /// </summary>
    public static void ApplyCashRounding(IReadOnlyList<SaleDetail> details, decimal rounding)
    {
        ArgumentNullException.ThrowIfNull(details);
        var shares = CashRounding.Spread(rounding, details.Select(detail => detail.LineTotal).ToList());
        for (var index = 0; index < details.Count; index++)
        {
            details[index].CashRoundingShare = shares[index];
            // Rounding is added, not removed: a negative share lowers the line.
            details[index].LineTotal += shares[index];
        }
    }
}
