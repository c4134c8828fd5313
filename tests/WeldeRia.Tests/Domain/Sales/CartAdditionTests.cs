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
}
