/*
 * Checks ChangedPriceRule. Normalize rounds a typed price to cents and returns null when it
 * matches the list price. DescribeProblem reports a missing or non-positive price, and CanChange
 * keeps miscellaneous lines and lines bought by amount at their price.
 */
using WeldeRia.Domain.Pricing;

namespace WeldeRia.Tests.Domain.Pricing;

/// <summary>
/// 12.345 is kept as 12.35, while 10.004 rounds to 10.00, the list price, so no change is kept.
/// </summary>
public class ChangedPriceRuleTests
{
    // Job 18: a changed price is kept rounded, and one equal to the list price is no change.
    [Theory]
    [InlineData(12.345, 10, 12.35)]
    [InlineData(10.004, 10, null)]
    [InlineData(null, 10, null)]
    public void A_changed_price_is_rounded_and_dropped_when_it_equals_the_list_price(double? typed, double listPrice, double? kept)
        => Assert.Equal((decimal?)kept, ChangedPriceRule.Normalize((decimal?)typed, (decimal)listPrice));

    /// <summary>
    /// 0.004 rounds to zero, so it is refused like a missing price, and Normalize throws for it.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(0.004)]
    public void A_price_that_is_not_above_zero_is_refused(double? typed)
    {
        Assert.NotNull(ChangedPriceRule.DescribeProblem((decimal?)typed));
        if (typed is not null)
            Assert.Throws<ArgumentOutOfRangeException>(() => ChangedPriceRule.Normalize((decimal?)typed, 10m));
    }

    [Theory]
    [InlineData(false, null, true)]
    [InlineData(true, null, false)]
    [InlineData(false, 20.0, false)]
    public void Miscellaneous_lines_and_lines_bought_by_amount_keep_their_price(bool miscellaneous, double? amountAsked, bool can)
        => Assert.Equal(can, ChangedPriceRule.CanChange(miscellaneous, (decimal?)amountAsked));
}
