using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.CashRegister;

namespace WeldeRia.Tests.EntityFramework;

public class CashSessionQueryTests
{
    [Fact]
    public async Task A_shift_opens_takes_cash_in_and_out_and_closes_with_each_currency_counted()
    {
        using var db = new TestDb();
        var query = new CashSessionQuery(db);
        var opened = DateTime.UtcNow;
        var id = await query.OpenAsync(new CashSession { OpenedAtUtc = opened, OpeningAmount = 100 }, [new("USD", 20)]);
        // Only one shift may be open: a second open is refused while the first is.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            query.OpenAsync(new CashSession { OpenedAtUtc = opened }, []));

        // The sale is tied to the shift, so its 50 counts toward the drawer.
        db.Sale(1001, 50, sessionId: id);
        await query.RegisterMovementAsync(Movement(id, CashMovementType.CashIn, 30));
        // 20 opening dollars less 5 leave 15 in the dollar drawer.
        await query.RegisterMovementAsync(Movement(id, CashMovementType.CashOut, 5, "USD"));
        // 100 + 50 + 30 = 180 in the drawer: 200 cannot come out, nor 16 dollars of 15.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            query.RegisterMovementAsync(Movement(id, CashMovementType.CashOut, 200)));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            query.RegisterMovementAsync(Movement(id, CashMovementType.CashOut, 16, "USD")));

        var totals = await query.GetSessionTotalsAsync(id);
        Assert.Equal(1, totals.SalesCount);
        Assert.Equal(50, Assert.Single(totals.SalesByPaymentMethod).Total);
        // CurrencyInputs[0] is the main currency: 100 opening + 50 sale + 30 in = 180.
        Assert.Equal((30m, 180m), (totals.CashIn, totals.CurrencyInputs[0].ExpectedAmount));
        Assert.Equal(("USD", 15m), (totals.CurrencyInputs[1].CurrencyCode, totals.CurrencyInputs[1].ExpectedAmount));
        Assert.Equal(3, (await query.GetSessionOperationsAsync(id)).Count);

        // Counting the main cash asks for every other currency's count too.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            query.CloseAsync(id, 175, null, [], new Dictionary<string, decimal?>(), DateTime.UtcNow));
        // Counted 175 against 180 leaves -5; the blank note is stored as null, and the dollars
        // count 16 against 15 at a closing rate of 7.
        await query.CloseAsync(id, 175, " ", [new CurrencyCount("USD", 15, 16, null)],
            new Dictionary<string, decimal?> { ["USD"] = 7m }, DateTime.UtcNow);

        var closed = await query.GetSessionByIdAsync(id);
        // The difference is counted minus expected: 175 - 180 = -5.
        Assert.Equal((180m, -5m, (string?)null), (closed!.ExpectedAmount, closed.DifferenceAmount, closed.ClosingNote));
        var usd = Assert.Single(await query.GetCurrenciesAsync([id]));
        Assert.Equal((15m, 16m, 1m, 7m), (usd.ExpectedAmount, usd.CountedAmount, usd.DifferenceAmount, usd.ClosingExchangeRate));
        Assert.Null(await query.GetOpenSessionAsync());
        // A closed shift takes no more movements and cannot be closed again.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            query.RegisterMovementAsync(Movement(id, CashMovementType.CashIn, 1)));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            query.CloseAsync(id, null, null, [], new Dictionary<string, decimal?>(), DateTime.UtcNow));
    }

    private static CashMovement Movement(int sessionId, CashMovementType type, decimal amount, string? currency = null) =>
        new() { CashSessionId = sessionId, MovementType = type, Amount = amount, CurrencyCode = currency, MovementDateTime = DateTime.UtcNow };
}
