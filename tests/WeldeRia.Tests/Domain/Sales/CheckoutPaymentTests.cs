/*
 * Exercises CheckoutPayment's single, foreign and mixed payments, checking the problem found, the
 * change, the amount missing, the cash rounding and the recorded parts. Fixed USD and EUR rates of
 * 36.5 and 40 let each expected value be worked out by hand. Change options come from
 * ChangeOption.Request, and one case reads the drawer amount back through CurrencyCash.
 */
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class CheckoutPaymentTests
{
    static readonly ForeignCurrency Usd = new("USD", 36.5m);
    static readonly ForeignCurrency Eur = new("EUR", 40m);

    /// <summary>
    /// Step 0 means no rounding at all, so the checkout receives null rather than a zero step.
    /// </summary>
    static CashRounding? Rounding(double step, CashRoundingDirection direction)
        => step == 0 ? null : new CashRounding((decimal)step, direction);

    // Job 20: charging a sale in cash hands back what was received over the total.
    [Fact]
    public void A_cash_sale_hands_back_the_excess_as_change()
    {
        // 100 received against 64.40 gives 35.60 back, while the single part records only the
        // 64.40 charged.
        var result = CheckoutPayment.Single(PaymentMethods.Cash, 64.40m, 100m, null);

        Assert.True(result.IsValid);
        Assert.Equal(35.60m, result.Change);
        Assert.Equal(64.40m, Assert.Single(result.Parts).Amount);
        Assert.Equal(100m, result.CashReceived);
    }

    /// <summary>
    /// Rows hold method, total, received, step, direction, problem, change, missing, rounding and
    /// charged. At step 0.50 Nearest, 73.40 becomes 73.50, so 100 gives 26.50 change and 0.10
    /// rounding. Receiving exactly 73.40 leaves it unrounded. Up reports 0.10 rounding, yet 73.45
    /// is 0.05 short and only 73.40 is charged. Down charges 73.20, so 100.20 gives 27.00.
    /// </summary>
    [Theory]
    [InlineData("Efectivo", 50, 40, 0, CashRoundingDirection.Nearest, CheckoutPaymentProblem.Short, 0, 10, 0, 50)]
    [InlineData("Efectivo", 73.40, 100, 0.50, CashRoundingDirection.Nearest, CheckoutPaymentProblem.None, 26.50, 0, 0.10, 73.50)]
    [InlineData("Efectivo", 73.40, 73.40, 0.50, CashRoundingDirection.Nearest, CheckoutPaymentProblem.None, 0, 0, 0, 73.40)]
    [InlineData("Efectivo", 73.40, 73.45, 0.50, CashRoundingDirection.Up, CheckoutPaymentProblem.Short, 0, 0.05, 0.10, 73.40)]
    [InlineData("Efectivo", 73.40, 100.20, 0.50, CashRoundingDirection.Down, CheckoutPaymentProblem.None, 27.00, 0, -0.20, 73.20)]
    [InlineData("Tarjeta", 50, 0, 0.50, CashRoundingDirection.Nearest, CheckoutPaymentProblem.None, 0, 0, 0, 50)]
    public void Single_payment_short_cash_and_rounding(string method, double total, double received, double step,
        CashRoundingDirection direction, CheckoutPaymentProblem problem, double change, double missing,
        double rounding, double charged)
    {
        var result = CheckoutPayment.Single(method, (decimal)total, (decimal)received, null, Rounding(step, direction));

        Assert.Equal(problem, result.Problem);
        Assert.Equal((decimal)change, result.Change);
        Assert.Equal((decimal)missing, result.Missing);
        Assert.Equal((decimal)rounding, result.CashRounding);
        Assert.Equal((decimal)charged, Assert.Single(result.Parts).Amount);
    }

    /// <summary>
    /// The reference is trimmed and cut to its first 30 characters. Blank input becomes null, and
    /// credit keeps none even when given one.
    /// </summary>
    [Theory]
    [InlineData("Tarjeta", "  AB-12  ", "AB-12")]
    [InlineData("Transferencia", "123456789012345678901234567890XYZ", "123456789012345678901234567890")]
    [InlineData("Tarjeta", "   ", null)]
    [InlineData("Crédito", "AB-12", null)]
    public void Only_card_and_transfer_keep_a_trimmed_reference(string method, string reference, string? kept)
        => Assert.Equal(kept, Assert.Single(CheckoutPayment.Single(method, 50m, 0m, reference).Parts).Reference);

    /// <summary>
    /// 64.40 at 36.5 is about 1.764 USD. 2 USD is 73, leaving 8.60 change. 1.76 USD is 64.24, so
    /// 0.16 is missing, shown as 0.01 USD. A card is asked 1.77 USD, and credit asks no foreign
    /// amount.
    /// </summary>
    [Theory]
    [InlineData("Efectivo", 2, CheckoutPaymentProblem.None, 8.60, 0, 0, 2.0)]
    [InlineData("Efectivo", 1.76, CheckoutPaymentProblem.Short, 0, 0.16, 0.01, 1.76)]
    [InlineData("Tarjeta", 0, CheckoutPaymentProblem.None, 0, 0, 0, 1.77)]
    [InlineData("Crédito", 0, CheckoutPaymentProblem.None, 0, 0, 0, null)]
    public void Foreign_payment_asks_the_total_in_that_currency(string method, double received,
        CheckoutPaymentProblem problem, double change, double missing, double foreignMissing, double? foreignAmount)
    {
        var result = CheckoutPayment.SingleForeign(method, 64.40m, Usd, (decimal)received, null, null);

        Assert.Equal(problem, result.Problem);
        Assert.Equal((decimal)change, result.Change);
        Assert.Equal((decimal)missing, result.Missing);
        Assert.Equal((decimal)foreignMissing, result.ForeignMissing);
        var part = Assert.Single(result.Parts);
        Assert.Equal(64.40m, part.Amount);
        Assert.Equal((decimal?)foreignAmount, part.ForeignAmount);
    }

    // The change picker's options, as the checkout dialog passes them: a split with no typed amount
    // lets the checkout suggest it, "All" gives the most the other currency can take, and a typed
    // amount above that most is refused.
    [Theory]
    [InlineData(36.5, true, null, 60, 300, CheckoutPaymentProblem.None, 21, 6, 6.57)]
    [InlineData(36.5, false, null, 60, 300, CheckoutPaymentProblem.None, 0, 6.57, 6.57)]
    [InlineData(36.5, true, 3.0, 60, 300, CheckoutPaymentProblem.None, 130.50, 3, 6.57)]
    [InlineData(36.5, true, 7.0, 60, 300, CheckoutPaymentProblem.ChangeOverLimit, 0, 0, 6.57)]
    [InlineData(0.5, true, null, 89.70, 100, CheckoutPaymentProblem.None, 10.00, 0.60, 20.60)]
    public void Change_split_between_main_and_other_currency(double rate, bool split, double? typed,
        double total, double received, CheckoutPaymentProblem problem, double mainChange, double otherChange, double max)
    {
        // Total 60 from 300 leaves 240 change, and 240 / 36.5 ≈ 6.575, so the most is 6.57 USD.
        // The suggested split is 6 USD (219) plus 21, and a typed 3 USD (109.50) leaves 130.50. A
        // typed 7 exceeds the most, so no change is set. At rate 0.5, 10.30 change splits into
        // 0.60 USD and 10.00.
        var currency = new ForeignCurrency("USD", (decimal)rate);
        var change = new ChangeOption("USD", currency, split).Request((decimal?)typed);

        var result = CheckoutPayment.Single(PaymentMethods.Cash, (decimal)total, (decimal)received, null, null, change);

        Assert.Equal(problem, result.Problem);
        Assert.Equal((decimal)mainChange, result.Change);
        Assert.Equal((decimal)otherChange, result.ForeignChange);
        Assert.Equal((decimal)max, result.ChangeMax);
        Assert.Equal("USD", result.ChangeMaxCode);
    }

    // Change handed back from another foreign drawer leaves the received notes whole in theirs.
    [Fact]
    public void Change_in_another_foreign_currency_names_it_and_leaves_the_received_notes()
    {
        // 5 USD is 182.50, so 64.40 leaves 118.10 change, or 2.95 EUR at 40. The 5 USD still count
        // whole in the USD drawer.
        var change = new ChangeOption("EUR", Eur, false).Request(null);

        var part = Assert.Single(CheckoutPayment.SingleForeign("Efectivo", 64.40m, Usd, 5m, change, null).Parts);

        Assert.Equal(5m, CurrencyCash.DrawerAmount(part));
        Assert.Equal("EUR", part.ChangeCurrencyCode);
        Assert.Equal(2.95m, part.ChangeFromAnotherDrawer);
    }

    /// <summary>
    /// The amount columns line up with the Efectivo, Tarjeta, Transferencia and Crédito parts that
    /// appear, and are followed by optional foreign card, foreign cash and rounding. Card 80 plus
    /// transfer 30, or 3 USD by card (109.50), exceed 100 and are refused. 2 USD (73) with 40
    /// credit gives 13 change. 100.30 rounds to 100.50, so 130 received gives 29.50.
    /// </summary>
    public static TheoryData<MixedPaymentInput, CheckoutPaymentProblem, decimal, decimal, string> MixedCases => new()
    {
        { new(100m, 100m, 30m, 0m, 0m), CheckoutPaymentProblem.None, 30m, 0m, "Efectivo Tarjeta" },
        { new(100m, 50m, 30m, 0m, 0m), CheckoutPaymentProblem.Short, 0m, 20m, "Efectivo Tarjeta" },
        { new(100m, 0m, 80m, 30m, 0m), CheckoutPaymentProblem.NonCashOverTotal, 0m, 0m, "Tarjeta Transferencia" },
        { new(100m, 0m, 3m, 0m, 0m, CardCurrency: Usd), CheckoutPaymentProblem.NonCashOverTotal, 0m, 0m, "Tarjeta" },
        { new(100m, 0m, 0m, 0m, 40m, ForeignCash: [new(Usd, 2m)]), CheckoutPaymentProblem.None, 13m, 0m, "Efectivo Crédito" },
        { new(50m, 0m, 0m, 0m, 0m, ForeignCash: [new(Usd, 2m), new(Eur, 1m)]), CheckoutPaymentProblem.None, 63m, 0m, "Efectivo Efectivo" },
        { new(100.30m, 100m, 30m, 0m, 0m, Rounding: new CashRounding(0.50m, CashRoundingDirection.Nearest)),
            CheckoutPaymentProblem.None, 29.50m, 0m, "Efectivo Tarjeta" },
    };

    [Theory]
    [MemberData(nameof(MixedCases))]
    public void Mixed_payment_covers_the_total_and_refuses_non_cash_over_it(MixedPaymentInput input,
        CheckoutPaymentProblem problem, decimal change, decimal missing, string methods)
    {
        var result = CheckoutPayment.Mixed(input);

        Assert.Equal(problem, result.Problem);
        Assert.Equal(change, result.Change);
        Assert.Equal(missing, result.Missing);
        Assert.Equal(methods, string.Join(" ", result.Parts.Select(part => part.Method)));
        // Only valid results are summed. Their parts record what is charged, so they add up to the
        // total plus any cash rounding, not to what was received.
        if (result.IsValid)
            Assert.Equal(input.Total + result.CashRounding, result.Parts.Sum(part => part.Amount));
    }
}
