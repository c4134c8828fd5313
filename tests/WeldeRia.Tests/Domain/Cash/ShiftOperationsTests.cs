/*
 * Tests the shift listing: its order, the cash-only filter, each operation's effect on the drawer,
 * and which reason is given when the listing is empty.
 */
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Cash;

public class ShiftOperationsTests
{
    /// <summary>
    /// Operations are placed by minutes after 12:00 on a fixed day.
    /// </summary>
    static ShiftOperation Op(int id, ShiftOperationKind kind, string method, decimal amount, int minutes)
        => new(id, new DateTime(2026, 3, 10, 12, 0, 0).AddMinutes(minutes), kind, method, amount, null);

    [Fact]
    public void Shift_operations_list_newest_first_and_the_cash_filter_drops_card_sales()
    {
        ShiftOperation[] operations =
        [
            Op(1, ShiftOperationKind.Sale, PaymentMethods.Cash, 10m, minutes: 0),
            Op(2, ShiftOperationKind.Sale, PaymentMethods.Card, 20m, minutes: 5),
            Op(3, ShiftOperationKind.CashOut, PaymentMethods.Cash, 5m, minutes: 5),
        ];

        // Operations 2 and 3 share 12:05 and come before 1 at 12:00; within the tie, 2 is listed
        // ahead of 3.
        Assert.Equal([2, 3, 1], ShiftOperations.ForDisplay(operations, cashOnly: false).Select(o => o.Id));
        Assert.Equal([3, 1], ShiftOperations.ForDisplay(operations, cashOnly: true).Select(o => o.Id));
        // A cash out lowers the drawer by its amount, and a card sale leaves it unchanged.
        Assert.Equal(-5m, ShiftOperations.EffectOnDrawer(operations[2]));
        Assert.Equal(0m, ShiftOperations.EffectOnDrawer(operations[1]));
    }

    /// <summary>
    /// With nothing recorded the reason is NothingHappened. With operations recorded but none
    /// shown, as under the cash filter, it is NothingInCash.
    /// </summary>
    [Theory]
    [InlineData(0, 0, ShiftOperationsEmptiness.NothingHappened)]
    [InlineData(3, 0, ShiftOperationsEmptiness.NothingInCash)]
    [InlineData(3, 1, ShiftOperationsEmptiness.NotEmpty)]
    public void Why_the_shift_listing_is_empty(int recorded, int shown, ShiftOperationsEmptiness emptiness)
        => Assert.Equal(emptiness, ShiftOperations.Judge(recorded, shown));
}
