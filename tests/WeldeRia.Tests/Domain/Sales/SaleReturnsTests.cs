using System.Globalization;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class SaleReturnsTests
{
    static readonly SalePaymentPart UsdCash = new("Efectivo", 64.40m, CurrencyCode: "USD", ExchangeRate: 36.5m,
        ForeignAmount: 2m, ForeignChange: 0.23m);
    static readonly ForeignRefundOption UsdOption = new(RefundOption.Cash, "USD", 36.5m);

    // Job 24: returning some units gives back their share of the line, and the last units give back
    // whatever the line has left, so no cent stays behind.
    [Theory]
    [InlineData(10, 3, 0, 0, 1, 3.33)]
    [InlineData(10, 3, 1, 3.33, 2, 6.67)]
    [InlineData(10, 3, 1, 9.99, 1, 0.01)]
    [InlineData(10, 3, 3, 10, 1, 0)]
    [InlineData(10, 3, 0, 0, 0, 0)]
    public void A_line_refund_is_its_share_and_never_more_than_is_left(double lineTotal, double sold, double returned,
        double refunded, double quantity, double refund)
        => Assert.Equal((decimal)refund, SaleReturns.LineRefund((decimal)lineTotal, (decimal)sold, (decimal)returned,
            (decimal)refunded, (decimal)quantity));

    [Theory]
    [InlineData(50, 30, true, 30, 20)]
    [InlineData(50, 80, false, 0, 50)]
    [InlineData(50, 0, true, 0, 50)]
    public void A_refund_pays_off_debt_first_then_gives_money(double total, double balance, bool fromDebt, double debt, double money)
        => Assert.Equal(new RefundSplit((decimal)debt, (decimal)money), SaleReturns.Split((decimal)total, (decimal)balance, fromDebt));

    public static TheoryData<SalePaymentPart[], bool, decimal, decimal> ForeignCases => new()
    {
        { [UsdCash], true, 0m, 1.77m },
        { [UsdCash], true, 0.50m, 1.27m },
        { [UsdCash], false, 0m, 0.82m },
        { [UsdCash, new("Efectivo", 10m)], true, 0m, 0.82m },
    };

    // A return that completes a sale paid wholly in one currency hands back what was taken in it;
    // any other converts at the sale's rate.
    [Theory]
    [MemberData(nameof(ForeignCases))]
    public void A_foreign_refund_hands_back_what_was_taken_or_converts(SalePaymentPart[] payments, bool completes,
        decimal earlierForeign, decimal foreign)
    {
        List<(string, decimal, decimal)> earlier = earlierForeign > 0 ? [("USD", earlierForeign, 0m)] : [];

        Assert.Equal(foreign, SaleReturns.ForeignRefund(30m, 0m, UsdOption, payments, completes, earlier));
    }

    [Theory]
    [InlineData(100, 0.55, 50, 72.50)]
    [InlineData(100, 0.55, 50.005, null)]
    [InlineData(100, 0.55, 181.81, null)]
    [InlineData(100, 0.001, 4, null)]
    public void A_split_refund_leaves_a_positive_main_part(double total, double rate, double other, double? main)
        => Assert.Equal((decimal?)main, SaleReturns.SplitRefundRemainder((decimal)total, (decimal)rate, (decimal)other));

    [Fact]
    public void The_foreign_ticket_line_names_the_foreign_money_and_the_main_amount_it_settled()
        => Assert.Equal(("Efectivo USD 1.77:", "C$ 64.40"),
            SaleReturns.ForeignTicketLine("Efectivo", 64.40m, "USD", 1.77m, 36.5m, "C$", CultureInfo.InvariantCulture));

    [Theory]
    [InlineData(90, 10, 5, 3, 3, 90, 0.05, 10, 5)]
    [InlineData(90, 10, 5, 3, 1, 30, 0, 3.33, 1.67)]
    public void A_refund_breakdown_rejoins_the_discounts_and_lands_on_the_refund(double lineTotal, double lineDiscount,
        double saleShare, double sold, double quantity, double refund, double rounding, double lineOff, double saleOff)
    {
        var breakdown = SaleReturns.BreakDown((decimal)lineTotal, (decimal)lineDiscount, (decimal)saleShare,
            (decimal)sold, (decimal)quantity, (decimal)refund, (decimal)rounding);

        Assert.Equal((decimal)lineOff, breakdown.LineDiscount);
        Assert.Equal((decimal)saleOff, breakdown.SaleDiscount);
        Assert.Equal(breakdown.Refund, breakdown.Before - breakdown.LineDiscount - breakdown.SaleDiscount + breakdown.CashRounding);
    }

    [Theory]
    [InlineData(false, null, 2, false)]
    [InlineData(false, 1.5, 2, false)]
    [InlineData(false, 3.0, 2, false)]
    [InlineData(false, 2.0, 2, true)]
    [InlineData(true, 3.5, 2, true)]
    public void A_returned_quantity_is_whole_and_within_what_is_left(bool bulk, double? quantity, double remaining, bool valid)
        => Assert.Equal(valid, SaleReturns.DescribeQuantityProblem(bulk, (decimal?)quantity, (decimal)remaining,
            CultureInfo.InvariantCulture) is null);

    [Theory]
    [InlineData(false, false, SaleReturnStatus.None)]
    [InlineData(true, false, SaleReturnStatus.Partial)]
    [InlineData(true, true, SaleReturnStatus.Annulled)]
    public void A_sale_reads_as_annulled_once_a_return_completes_it(bool hasReturns, bool completes, SaleReturnStatus status)
        => Assert.Equal(status, SaleReturns.StatusOf(hasReturns, completes));

    [Theory]
    [InlineData(true, RefundOption.Debt)]
    [InlineData(false, RefundOption.Card)]
    public void A_refund_defaults_to_debt_when_the_sale_was_on_credit_else_to_its_largest_method(bool offersDebt, RefundOption option)
        => Assert.Equal(option, SaleReturns.DefaultOption(
            [new("Efectivo", 40m), new("Tarjeta", 60m), new("Crédito", 100m)], offersDebt));

    [Theory]
    [InlineData(10.03, 0.10, 10.00)]
    [InlineData(0.04, 0.10, 0.04)]
    [InlineData(10.03, 0, 10.03)]
    public void A_cash_refund_is_rounded_as_the_sale_was(double money, double step, double handed)
        => Assert.Equal((decimal)handed, SaleReturns.CashHandedBack((decimal)money,
            step == 0 ? null : new CashRounding((decimal)step, CashRoundingDirection.Nearest)));
}
