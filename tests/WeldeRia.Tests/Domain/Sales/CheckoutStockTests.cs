using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class CheckoutStockTests
{
    [Theory]
    [InlineData(5.0, 3, 3, StockRule.Enforced, CheckoutStockProblem.NotEnoughStock)]
    [InlineData(6.0, 3, 3, StockRule.Enforced, null)]
    [InlineData(5.0, 3, 3, StockRule.MayGoNegative, null)]
    [InlineData(5.0, 3, 0, StockRule.Enforced, CheckoutStockProblem.QuantityNotUsable)]
    [InlineData(null, 1, 1, StockRule.Enforced, CheckoutStockProblem.ProductNoLongerExists)]
    public void Checkout_rechecks_the_summed_lines_against_stock(double? onHand, double first, double second,
        StockRule rule, CheckoutStockProblem? problem)
    {
        var requests = new List<CheckoutStockRequest> { new(7, "Café", (decimal)first), new(7, "Café", (decimal)second) };
        var stock = onHand is { } value ? new Dictionary<int, decimal> { [7] = (decimal)value } : [];

        var rejections = CheckoutStock.Review(requests, stock, new Dictionary<int, StockRule> { [7] = rule });

        Assert.Equal(problem, rejections.Select(r => (CheckoutStockProblem?)r.Problem).SingleOrDefault());
    }
}
