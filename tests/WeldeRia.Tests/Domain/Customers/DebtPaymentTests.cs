/*
 * Checks how DebtPayment turns a payment against a customer's debt into a result. InMain takes an
 * amount in the main currency, with an optional cash rounding rule, and CheckMainAmount only
 * validates a typed amount. InForeign converts handed foreign money at its rate and gives change
 * in either currency. Each test builds one result and reads its Problem, credited Amount, rounding
 * or change fields.
 */
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Customers;

public class DebtPaymentTests
{
    /// <summary>
    /// At 36.5 main units per dollar, 2 USD is worth 73, which is more than the 64.40 debt used in
    /// the foreign tests.
    /// </summary>
    static readonly ForeignCurrency Usd = new("USD", 36.5m);

    // Job 43: a debt payment in the main currency takes off what the customer hands over.
    [Fact]
    public void A_payment_in_the_main_currency_lowers_the_debt()
    {
        var result = DebtPayment.InMain(PaymentMethods.Cash, 100m, 40m, null);

        Assert.True(result.IsValid);
        Assert.Equal(40m, result.Charged);
    }

    /// <summary>
    /// A zero amount is Zero, and 120 by card on a 100 debt is OverDebt. Paying 10.00 in cash on a
    /// 10.03 debt settles it: 10.03 is credited and -0.03 is booked as rounding, because 10.03
    /// rounds to 10.00 at 0.10. Paying 5 in cash is a part payment with no rounding.
    /// </summary>
    [Theory]
    [InlineData("Efectivo", 100, 0, DebtPaymentProblem.Zero, 0, 0)]
    [InlineData("Tarjeta", 100, 120, DebtPaymentProblem.OverDebt, 120, 0)]
    [InlineData("Efectivo", 10.03, 10.00, DebtPaymentProblem.None, 10.03, -0.03)]
    [InlineData("Efectivo", 10.03, 5, DebtPaymentProblem.None, 5, 0)]
    public void Main_currency_payment_problems_and_settling_with_rounding(string method, double debt, double amount,
        DebtPaymentProblem problem, double credited, double rounding)
    {
        var result = DebtPayment.InMain(method, (decimal)debt, (decimal)amount,
            new CashRounding(0.10m, CashRoundingDirection.Nearest));

        Assert.Equal(problem, result.Problem);
        Assert.Equal((decimal)credited, result.Amount);
        Assert.Equal((decimal)rounding, result.CashRounding);
    }

    [Theory]
    [InlineData(100, 0, DebtPaymentProblem.Zero)]
    [InlineData(100, 100.01, DebtPaymentProblem.OverDebt)]
    [InlineData(100, 100, DebtPaymentProblem.None)]
    public void The_typed_amount_must_be_above_zero_and_within_the_debt(double debt, double amount, DebtPaymentProblem problem)
        => Assert.Equal(problem, DebtPayment.CheckMainAmount((decimal)debt, (decimal)amount));

    /// <summary>
    /// 2 USD is 73 against 64.40, so cash credits 64.40 with 8.60 change in the main currency, or
    /// 8.60 / 36.5 = 0.2356 shown as 0.23 USD; by card the 73 is OverDebt.
    /// </summary>
    [Theory]
    [InlineData("Efectivo", 2, false, DebtPaymentProblem.None, 64.40, 8.60, 0)]
    [InlineData("Efectivo", 2, true, DebtPaymentProblem.None, 64.40, 0, 0.23)]
    [InlineData("Efectivo", 1, false, DebtPaymentProblem.None, 36.50, 0, 0)]
    [InlineData("Tarjeta", 2, false, DebtPaymentProblem.OverDebt, 73, 0, 0)]
    [InlineData("Efectivo", 0, false, DebtPaymentProblem.Zero, 0, 0, 0)]
    public void Foreign_currency_payment_with_change(string method, double handed, bool changeInForeign,
        DebtPaymentProblem problem, double credited, double mainChange, double foreignChange)
    {
        var result = DebtPayment.InForeign(method, 64.40m, Usd, (decimal)handed, changeInForeign);

        Assert.Equal(problem, result.Problem);
        Assert.Equal((decimal)credited, result.Amount);
        Assert.Equal((decimal)mainChange, result.MainChange);
        Assert.Equal((decimal)foreignChange, result.ForeignChange);
    }

    [Fact]
    public void Foreign_change_over_what_the_excess_allows_is_refused()
    {
        // 10 USD is 365, which leaves 300.60 over the debt, or 8.2356 USD, so asking for 9 USD
        // passes the 8.23 limit.
        var result = DebtPayment.InForeign(PaymentMethods.Cash, 64.40m, Usd, 10m, new ChangeInOther(Usd, Amount: 9m), null);

        Assert.Equal(DebtPaymentProblem.ChangeOverLimit, result.Problem);
        Assert.Equal(8.23m, result.ChangeMax);
        Assert.Equal("USD", result.ChangeMaxCode);
    }
}
