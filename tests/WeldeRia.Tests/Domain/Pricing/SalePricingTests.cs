/*
 * Checks SalePricing, which moves a product to its wholesale price once the quantity reaches a
 * minimum, taken from the product or from the policy's default of 10. It also works out how much a
 * sum of money buys.
 */
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;

namespace WeldeRia.Tests.Domain.Pricing;

public class SalePricingTests
{
    /// <summary>
    /// Unit products switch at the default of 10, or at their own minimum of 5. A bulk product at
    /// 12 stays at the unit price without its own minimum, and switches at its own 2.5.
    /// </summary>
    [Theory]
    [InlineData(true, 9, null, SoldBy.Unit, 10)]
    [InlineData(true, 10, null, SoldBy.Unit, 8)]
    [InlineData(false, 10, null, SoldBy.Unit, 10)]
    [InlineData(true, 5, 5.0, SoldBy.Unit, 8)]
    [InlineData(true, 12, null, SoldBy.Bulk, 10)]
    [InlineData(true, 2.5, 2.5, SoldBy.Bulk, 8)]
    public void Wholesale_price_applies_from_its_minimum_quantity(bool enabled, double quantity, double? ownMinimum,
        SoldBy soldBy, double unitPrice)
    {
        var product = new Product
        {
            ProductName = "Arroz", UnitPrice = 10m, WholesalePrice = 8m,
            WholesaleMinQuantity = (decimal?)ownMinimum, SoldBy = soldBy,
        };

        Assert.Equal((decimal)unitPrice, SalePricing.ResolveUnitPrice(product, (decimal)quantity, new WholesalePricingPolicy(enabled, 10)));
    }

    /// <summary>
    /// A wholesale price of 0 gives no minimum at all.
    /// </summary>
    [Fact]
    public void Without_a_wholesale_price_the_unit_price_stands()
        => Assert.Null(SalePricing.WholesaleMinimumOf(0m, 5m, SoldBy.Unit, 10));

    /// <summary>
    /// 100 buys 12.5 at the wholesale price of 8, which reaches the minimum of 10; 50 would buy
    /// only 6.25 at 8, so it buys 5 at the unit price of 10.
    /// </summary>
    [Theory]
    [InlineData(100, 10, 12.5)]
    [InlineData(50, 10, 5)]
    public void An_amount_buys_at_the_wholesale_price_once_it_reaches_the_minimum(double amount, double unitPrice, double quantity)
        => Assert.Equal((decimal)quantity, SalePricing.QuantityForAmount((decimal)amount, (decimal)unitPrice, new WholesaleTier(8m, 10m)));
}
