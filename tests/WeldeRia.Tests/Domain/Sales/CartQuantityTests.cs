using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class CartQuantityTests
{
    [Theory]
    [InlineData(null, 5, SoldBy.Unit, StockRule.Enforced, true)]
    [InlineData(0.0, 5, SoldBy.Unit, StockRule.Enforced, false)]
    [InlineData(1.5, 5, SoldBy.Unit, StockRule.Enforced, false)]
    [InlineData(1.5, 5, SoldBy.Bulk, StockRule.Enforced, true)]
    [InlineData(0.0, 5, SoldBy.Bulk, StockRule.Enforced, false)]
    [InlineData(6.0, 5, SoldBy.Unit, StockRule.Enforced, false)]
    [InlineData(6.0, 5, SoldBy.Unit, StockRule.MayGoNegative, true)]
    [InlineData(100000.0, 200000, SoldBy.Unit, StockRule.Enforced, false)]
    public void A_line_quantity_is_chargeable_within_minimum_maximum_decimals_and_stock(double? quantity, double stock,
        SoldBy soldBy, StockRule rule, bool chargeable)
    {
        var problem = CartQuantity.DescribeProblem((decimal?)quantity, (decimal)stock, soldBy, null, rule);

        Assert.Equal(chargeable && quantity is not null, CartQuantity.IsChargeable((decimal?)quantity, (decimal)stock, soldBy, rule));
        Assert.Equal(chargeable, problem.Length == 0);
    }

    [Theory]
    [InlineData("12.", 3, true, 12.0)]
    [InlineData("1,25", 3, true, 1.25)]
    [InlineData("1.2345", 3, false, 1.2345)]
    [InlineData("1.5", 0, false, 1.5)]
    [InlineData("1234567890", 0, false, null)]
    [InlineData("1.2.3", 3, false, null)]
    [InlineData(".", 3, true, null)]
    public void A_typed_quantity_is_accepted_as_the_product_allows(string text, int places, bool acceptable, double? parsed)
    {
        Assert.Equal(acceptable, QuantityInput.IsAcceptable(text, places));
        Assert.Equal((decimal?)parsed, QuantityInput.Parse(text));
    }
}
