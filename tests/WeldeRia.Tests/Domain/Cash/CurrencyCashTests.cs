/*
 * Tests the per-currency drawer count when a session closes. It covers the expected amount per
 * currency, the verdict on a counted amount, what one payment leaves in its currency's drawer, and
 * a foreign difference shown in the main currency.
 */
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Cash;

public class CurrencyCashTests
{
    /// <summary>
    /// A null code means the main currency; every operation has the same timestamp.
    /// </summary>
    static ShiftOperation Op(int id, ShiftOperationKind kind, string method, decimal amount, string? code = null)
        => new(id, new DateTime(2026, 3, 10, 12, 0, 0), kind, method, amount, null, CurrencyCode: code);

    // Job 27: closing the session counts each currency's drawer against what it should hold.
    [Fact]
    public void Closing_counts_each_currency_against_its_own_expected_amount()
    {
        // Main currency: 100 opening + 50 cash sale − 10 cash out − 8.60 change paid for a foreign
        // payment = 131.40, with the 30 card sale left out. USD: 20 opening + 5 = 25.
        var lines = CurrencyCash.Build(100m, [new CurrencyOpening("USD", 20m)],
        [
            Op(1, ShiftOperationKind.Sale, PaymentMethods.Cash, 50m),
            Op(2, ShiftOperationKind.Sale, PaymentMethods.Card, 30m),
            Op(3, ShiftOperationKind.Sale, PaymentMethods.Cash, 5m, "USD"),
            Op(4, ShiftOperationKind.CashOut, PaymentMethods.Cash, 10m),
            Op(5, ShiftOperationKind.ChangeForForeignPayment, PaymentMethods.Cash, 8.60m),
        ]);

        // The main-currency line, with a null code, comes first, followed by each foreign
        // currency.
        Assert.Equal([null, "USD"], lines.Select(line => line.CurrencyCode));
        Assert.Equal([131.40m, 25m], lines.Select(line => line.ExpectedAmount));
        Assert.Equal(CashCountVerdict.Balanced, CashSessionTotals.Judge(lines[0].ExpectedAmount, 131.40m));
        Assert.Equal(CashCountVerdict.Shortfall, CashSessionTotals.Judge(lines[1].ExpectedAmount, 24m));
    }

    /// <summary>
    /// With nothing counted the verdict is NotCounted, and one cent over the expected amount is
    /// already a surplus.
    /// </summary>
    [Theory]
    [InlineData(null, CashCountVerdict.NotCounted)]
    [InlineData(100.0, CashCountVerdict.Balanced)]
    [InlineData(100.01, CashCountVerdict.Surplus)]
    [InlineData(0.0, CashCountVerdict.Shortfall)]
    public void Count_verdict(double? counted, CashCountVerdict verdict)
        => Assert.Equal(verdict, CashSessionTotals.Judge(100m, (decimal?)counted));

    /// <summary>
    /// USD cash: 2 handed over − 0.23 foreign change leaves 1.77. A card part with a foreign amount
    /// leaves that 1.77. Main cash: 50 received − 12 change leaves the 38 owed. A card part of 30
    /// leaves 30.
    /// </summary>
    public static TheoryData<SalePaymentPart, decimal> DrawerCases => new()
    {
        { new("Efectivo", 64.40m, CurrencyCode: "USD", ExchangeRate: 36.5m, ForeignAmount: 2m, ForeignChange: 0.23m), 1.77m },
        { new("Tarjeta", 64.40m, CurrencyCode: "USD", ExchangeRate: 36.5m, ForeignAmount: 1.77m), 1.77m },
        { new("Efectivo", 38m, AmountReceived: 50m, MainChange: 12m), 38m },
        { new("Tarjeta", 30m), 30m },
    };

    [Theory]
    [MemberData(nameof(DrawerCases))]
    public void What_a_payment_leaves_in_its_currency_drawer(SalePaymentPart part, decimal left)
        => Assert.Equal(left, CurrencyCash.DrawerAmount(part));

    /// <summary>
    /// −3 × 1.255 = −3.765 comes out as 3.77, without the sign and with the half cent rounded up.
    /// Without a rate, or with no difference, there is no equivalent.
    /// </summary>
    [Theory]
    [InlineData(-3, 1.255, 3.77)]
    [InlineData(-3, null, null)]
    [InlineData(0, 1.255, null)]
    public void A_foreign_difference_is_shown_in_the_main_currency(double difference, double? rate, double? equivalent)
        => Assert.Equal((decimal?)equivalent, CurrencyCash.DifferenceEquivalent((decimal)difference, (decimal?)rate));
}
