using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class StockConfirmationTests
{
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
}
