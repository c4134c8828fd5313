/*
 * Tests the cash drawer rules: which payments open it, which printers may drive it, and how the
 * failure messages join the printer name and the saved-operation note.
 */
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Cash;

public class CashDrawerTests
{
    /// <summary>
    /// Cash with an amount received opens the drawer, and so does a foreign cash part with a
    /// foreign amount, even at a main amount of 0. A card payment does not, and neither does
    /// foreign cash with no foreign amount handed over.
    /// </summary>
    public static TheoryData<SalePaymentPart[], bool> OpeningCases => new()
    {
        { [new("Efectivo", 50m, AmountReceived: 100m)], true },
        { [new("Tarjeta", 50m)], false },
        { [new("Tarjeta", 30m), new("Efectivo", 0m, CurrencyCode: "USD", ExchangeRate: 36.5m, ForeignAmount: 1m)], true },
        { [new("Efectivo", 50m, CurrencyCode: "USD", ExchangeRate: 36.5m)], false },
    };

    // Job 20's drawer step: the drawer opens only when cash was handed over.
    [Theory]
    [MemberData(nameof(OpeningCases))]
    public void The_drawer_opens_only_for_cash_handed_over(SalePaymentPart[] parts, bool opens)
        => Assert.Equal(opens, CashDrawer.OpensFor(parts));

    /// <summary>
    /// The printer needs a name that is not blank and must be a roll printer; a name of only a
    /// space fails.
    /// </summary>
    [Theory]
    [InlineData("Caja 1", true, true)]
    [InlineData("Caja 1", false, false)]
    [InlineData(" ", true, false)]
    public void Only_a_named_roll_printer_can_open_the_drawer(string printer, bool roll, bool can)
        => Assert.Equal(can, CashDrawer.CanTurnOn(printer, roll));

    [Fact]
    public void A_failed_opening_says_the_operation_was_still_saved()
    {
        var message = CashDrawer.NoAnswer("Caja 1", CashDrawer.SaleSaved);

        Assert.Contains("Caja 1", message);
        // The note follows the message after one space. With an empty note, NotFound leaves no
        // trailing space.
        Assert.EndsWith(" " + CashDrawer.SaleSaved, message);
        Assert.False(CashDrawer.NotFound("Caja 1", "").EndsWith(' '));
    }
}
