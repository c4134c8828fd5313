/*
 * Checks Discounts. A line discount is a percentage or a new unit price, and a sale discount is a
 * percentage, an amount or a total to charge; a sale discount can also be spread over the lines in
 * cents. The Describe methods validate typed values before these calculations.
 */
using WeldeRia.Domain.Pricing;

namespace WeldeRia.Tests.Domain.Pricing;

public class DiscountsTests
{
    // Job 17: a line discount lowers the line total, and a sale discount comes off the subtotal.
    [Fact]
    public void Line_and_sale_discounts_lower_what_the_sale_charges()
    {
        // 12.35 less 20 % is 9.88, and three units make 29.64; taking 4.64 off leaves 25.
        var line = Discounts.DiscountedLineTotal(3m, 12.35m, new LineDiscount(LineDiscountKind.Percentage, 20m));
        var off = Discounts.SaleDiscountAmount(line, new SaleDiscount(SaleDiscountKind.Amount, 4.64m));

        Assert.Equal(29.64m, line);
        Assert.Equal(25m, line - off);
    }

    /// <summary>
    /// A 150 % discount stops at 0, and a new price of 15, above the price of 12, keeps 12.
    /// </summary>
    [Theory]
    [InlineData(LineDiscountKind.Percentage, 20, 12.35, 9.88)]
    [InlineData(LineDiscountKind.Percentage, 150, 12.35, 0)]
    [InlineData(LineDiscountKind.NewPrice, 9.5, 12, 9.5)]
    [InlineData(LineDiscountKind.NewPrice, 15, 12, 12)]
    public void A_line_discount_gives_a_unit_price_between_zero_and_the_price(LineDiscountKind kind, double value,
        double price, double discounted)
        => Assert.Equal((decimal)discounted, Discounts.DiscountedUnitPrice((decimal)price, new LineDiscount(kind, (decimal)value)));

    /// <summary>
    /// Charging 80 of 100 takes 20 off and charging 120 takes nothing; an amount of 150 stops at
    /// the subtotal, and a zero subtotal gives 0.
    /// </summary>
    [Theory]
    [InlineData(SaleDiscountKind.Percentage, 10, 100, 10)]
    [InlineData(SaleDiscountKind.Amount, 150, 100, 100)]
    [InlineData(SaleDiscountKind.TotalToCharge, 80, 100, 20)]
    [InlineData(SaleDiscountKind.TotalToCharge, 120, 100, 0)]
    [InlineData(SaleDiscountKind.Amount, 5, 0, 0)]
    public void A_sale_discount_never_takes_more_than_the_subtotal(SaleDiscountKind kind, double value, double subtotal, double off)
        => Assert.Equal((decimal)off, Discounts.SaleDiscountAmount((decimal)subtotal, new SaleDiscount(kind, (decimal)value)));

    /// <summary>
    /// A missing value, a 0.001 % discount and a new price equal to the price of 12 are problems;
    /// 100 % and a new price of 0 pass.
    /// </summary>
    [Theory]
    [InlineData(LineDiscountKind.Percentage, null, false)]
    [InlineData(LineDiscountKind.Percentage, 0.001, false)]
    [InlineData(LineDiscountKind.Percentage, 100.0, true)]
    [InlineData(LineDiscountKind.NewPrice, 12.0, false)]
    [InlineData(LineDiscountKind.NewPrice, 0.0, true)]
    public void Line_discount_validation(LineDiscountKind kind, double? value, bool valid)
        => Assert.Equal(valid, Discounts.DescribeLineProblem(kind, (decimal?)value, 12m) is null);

    /// <summary>
    /// Each refused row would leave nothing to charge: 100 %, an amount equal to the subtotal, or
    /// 99.99 % of 0.01, which leaves less than a cent. A zero or missing value is also refused.
    /// </summary>
    [Theory]
    [InlineData(SaleDiscountKind.Percentage, 99.99, 100, true)]
    [InlineData(SaleDiscountKind.Percentage, 100.0, 100, false)]
    [InlineData(SaleDiscountKind.Percentage, 99.99, 0.01, false)]
    [InlineData(SaleDiscountKind.Amount, 100.0, 100, false)]
    [InlineData(SaleDiscountKind.Amount, 0.0, 100, false)]
    [InlineData(SaleDiscountKind.TotalToCharge, 99.0, 100, true)]
    [InlineData(SaleDiscountKind.TotalToCharge, null, 100, false)]
    public void Sale_discount_validation_never_leaves_nothing_to_charge(SaleDiscountKind kind, double? value,
        double subtotal, bool valid)
        => Assert.Equal(valid, Discounts.DescribeSaleProblem(kind, (decimal?)value, (decimal)subtotal) is null);

    /// <summary>
    /// The cent left over when 1.00 is split over three equal lines goes to the first line. With
    /// lines of 2, -1 and 1, the negative line takes nothing and no share exceeds its line, so only
    /// 3 of the 5 is placed.
    /// </summary>
    [Theory]
    [InlineData(1.00, new[] { 10.0, 10.0, 10.0 }, new[] { 0.34, 0.33, 0.33 })]
    [InlineData(5.00, new[] { 2.0, -1.0, 1.0 }, new[] { 2.0, 0.0, 1.0 })]
    public void A_sale_discount_is_split_over_the_lines_to_whole_cents(double discount, double[] lines, double[] shares)
        => Assert.Equal(shares.Select(share => (decimal)share),
            Discounts.Allocate((decimal)discount, lines.Select(line => (decimal)line).ToList()));
}
