using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class CartAdditionTests
{
    // Job 15: tapping or scanning a product adds a line, then steps its quantity up to the stock.
    [Theory]
    [InlineData(true, 5, null, SoldBy.Unit, StockRule.Enforced, false, CartAdditionOutcome.NewLine)]
    [InlineData(true, 5, 4.0, SoldBy.Unit, StockRule.Enforced, false, CartAdditionOutcome.IncreasedQuantity)]
    [InlineData(true, 5, 5.0, SoldBy.Unit, StockRule.Enforced, false, CartAdditionOutcome.StockLimitReached)]
    [InlineData(false, 0, null, SoldBy.Unit, StockRule.Enforced, false, CartAdditionOutcome.Inactive)]
    [InlineData(true, 0.5, null, SoldBy.Unit, StockRule.Enforced, false, CartAdditionOutcome.OutOfStock)]
    [InlineData(true, 0.5, null, SoldBy.Bulk, StockRule.Enforced, false, CartAdditionOutcome.AskQuantity)]
    [InlineData(true, 0.5, 0.2, SoldBy.Bulk, StockRule.Enforced, false, CartAdditionOutcome.EditQuantity)]
    [InlineData(true, 0, null, SoldBy.Unit, StockRule.MayGoNegative, false, CartAdditionOutcome.ConfirmSellingWithoutStock)]
    [InlineData(true, 0, 1.0, SoldBy.Unit, StockRule.MayGoNegative, true, CartAdditionOutcome.IncreasedQuantity)]
    [InlineData(true, 0, 3.0, SoldBy.Unit, StockRule.Untracked, false, CartAdditionOutcome.IncreasedQuantity)]
    [InlineData(true, 0, 99999.0, SoldBy.Unit, StockRule.Untracked, false, CartAdditionOutcome.MaximumReached)]
    public void Adding_a_product_to_the_cart(bool active, double stock, double? inCart, SoldBy soldBy, StockRule rule,
        bool confirmed, CartAdditionOutcome outcome)
        => Assert.Equal(outcome, CartAddition.Decide(active, (decimal)stock, (decimal?)inCart, soldBy, rule, confirmed));

    [Theory]
    [InlineData(true, false, StockRule.Enforced)]
    [InlineData(true, true, StockRule.MayGoNegative)]
    [InlineData(false, true, StockRule.Untracked)]
    public void The_stock_rule_follows_tracking_then_the_store_setting(bool tracks, bool allowWithoutStock, StockRule rule)
        => Assert.Equal(rule, StockRules.For(tracks, allowWithoutStock));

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

    [Theory]
    [InlineData(3, 5, true)]
    [InlineData(2, 5, false)]
    public void Stock_confirmation_asks_only_for_products_that_would_go_negative(double second, double stock, bool asks)
    {
        StockConfirmationLine[] lines =
        [
            new(1, "Café", 3m, (decimal)stock, StockRule.MayGoNegative),
            new(1, "Café", (decimal)second, (decimal)stock, StockRule.MayGoNegative),
            new(2, "Té", 9m, 1m, StockRule.Enforced),
        ];

        var shortfalls = StockConfirmation.Unconfirmed(lines, new HashSet<int>());

        Assert.Equal(asks, shortfalls.Count == 1);
        Assert.Empty(StockConfirmation.Unconfirmed(lines, new HashSet<int> { 1 }));
        if (asks) Assert.Equal((decimal)stock - 3m - (decimal)second, shortfalls[0].StockAfter);
    }

    [Theory]
    [InlineData("  Bolsa \t de\n hielo ", "Bolsa de hielo")]
    [InlineData("   ", MiscellaneousLine.DefaultName)]
    public void A_miscellaneous_line_gets_a_clean_title(string typed, string title)
        => Assert.Equal(title, MiscellaneousLine.NameFor(typed));

    [Theory]
    [InlineData(1, 10, true)]
    [InlineData(1.5, 10, true)]
    [InlineData(1.2345, 10, false)]
    [InlineData(1, 0, false)]
    [InlineData(0, 10, false)]
    [InlineData(100000, 10, false)]
    public void A_miscellaneous_line_needs_a_positive_quantity_and_price(double quantity, double price, bool canAdd)
        => Assert.Equal(canAdd, MiscellaneousLine.CanAdd((decimal)quantity, (decimal)price));

    [Fact]
    public void A_miscellaneous_line_sells_untracked_and_by_measurement_when_fractional()
    {
        var product = MiscellaneousLine.AsProduct(MiscellaneousLine.NameFor(null), 5m, MiscellaneousLine.SoldByFor(1.5m));

        Assert.False(product.TracksStock);
        Assert.Equal(SoldBy.Bulk, product.SoldBy);
        Assert.Equal(SoldBy.Unit, MiscellaneousLine.SoldByFor(2m));
    }
}
