/*
 * Tests SaleReturnQuery.RegisterAsync on a three-unit sale made on a closed shift. An accepted
 * return is booked on the shift that is open, puts stock back and splits its refund between the
 * customer's debt and cash. Refused requests report why and write nothing. Once every unit is
 * returned, the sale's summary shows it annulled, and GetReturnableSaleAsync finds nothing for an
 * unknown id.
 */
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Queries.CashRegister;
using WeldeRia.EntityFramework.Queries.Returns;

namespace WeldeRia.Tests.EntityFramework;

public class SaleReturnQueryTests
{
    [Fact]
    public async Task A_return_on_a_closed_shift_goes_to_the_open_one_with_debt_money_and_stock()
    {
        using var db = new TestDb();
        var (saleId, detailId) = SaleOfThree(db, closedShift: true);
        // The sale's own shift is closed, so this newly opened shift receives the return.
        var shift = await new CashSessionQuery(db).OpenAsync(new CashSession { OpenedAtUtc = DateTime.UtcNow }, []);
        var query = new SaleReturnQuery(db);

        // Two of three at 10 = 20: 15 off the debt, 5 back in cash.
        var outcome = await query.RegisterAsync(Request(saleId, detailId, 2, new RefundSplit(15, 5), fromDebt: true), DateTime.UtcNow);

        // Stock 7 + 2 restocked = 9, and the debt of 15 drops to 0 below.
        Assert.Equal(SaleReturnRefusal.None, outcome.Refusal);
        // CompletesSale is false while one of the three units is still unreturned.
        Assert.Equal(((int?)shift, false), (outcome.Return!.CashSessionId, outcome.Return.CompletesSale));
        using (var context = db.CreateDbContext())
        {
            Assert.Equal(9, context.Products.Single().Stock);
            Assert.Equal(0, context.Customers.Single().Balance);
            Assert.Equal(InventoryMovementType.StockIncrease, context.ProductInventoryMovements.Single().MovementType);
        }
        var totals = await new CashSessionQuery(db).GetSessionTotalsAsync(shift);
        Assert.Equal((15m, 5m), (totals.RefundsToDebt, Assert.Single(totals.RefundsByMethod).Total));

        // The last unit, 10 all in cash, brings the returned total to 30, the whole sale.
        await query.RegisterAsync(Request(saleId, detailId, 1, new RefundSplit(0, 10)), DateTime.UtcNow);
        Assert.Equal(new SaleReturnSummary(30, SaleReturnStatus.Annulled), (await query.GetSummariesAsync([saleId]))[saleId]);
        // Only one sale exists, so the next id finds nothing.
        Assert.Null(await query.GetReturnableSaleAsync(saleId + 1));
    }

    /// <summary>
    /// Each row is refused: no open shift when one is required, more than the 3 sold, a fractional
    /// quantity, or a split that doesn't add up to 10 per unit.
    /// </summary>
    [Theory]
    [InlineData(1, 10, true, SaleReturnRefusal.NoOpenSession)]
    [InlineData(4, 40, false, SaleReturnRefusal.Changed)] // more than was sold
    [InlineData(1.5, 15, false, SaleReturnRefusal.Changed)] // half a unit
    [InlineData(1, 9, false, SaleReturnRefusal.Changed)] // not the split the screen showed
    public async Task A_refused_return_writes_nothing(decimal quantity, decimal money, bool requireOpen, SaleReturnRefusal refusal)
    {
        using var db = new TestDb();
        var (saleId, detailId) = SaleOfThree(db, closedShift: true);

        var outcome = await new SaleReturnQuery(db).RegisterAsync(
            Request(saleId, detailId, quantity, new RefundSplit(0, money)) with { RequireOpenSession = requireOpen }, DateTime.UtcNow);

        Assert.Equal((refusal, false), (outcome.Refusal, outcome.Succeeded));
        using var context = db.CreateDbContext();
        Assert.Empty(context.SaleReturns);
        // Stock stays at 7, so no restock happened either.
        Assert.Equal(7, context.Products.Single().Stock);
    }

    private static (int SaleId, int DetailId) SaleOfThree(TestDb db, bool closedShift)
    {
        var product = db.Add(new Product { ProductName = "Pan", UnitPrice = 10, Stock = 7 });
        var customer = db.Add(new Customer { CustomerName = "Ana", Balance = 15 });
        // closedShift sets ClosedAtUtc so the sale sits on a shift that is already closed.
        var shift = db.Add(new CashSession { OpenedAtUtc = DateTime.UtcNow, ClosedAtUtc = closedShift ? DateTime.UtcNow : null });
        // 30 for 3 units gives a price of 10 each, which the refund splits are checked against.
        var sale = db.Sale(1001, 30, customerId: customer.Id, sessionId: shift.Id, productId: product.Id, quantity: 3);
        return (sale.Id, sale.SaleDetails.Single().Id);
    }

    /// <summary>
    /// Every line restocks and is refunded by cash with the reason "Vencido"; RequireOpenSession
    /// defaults to off, and the theory turns it on with a with expression.
    /// </summary>
    private static SaleReturnRequest Request(int saleId, int detailId, decimal quantity, RefundSplit split, bool fromDebt = false) =>
        new(saleId, [new SaleReturnRequestLine(detailId, quantity, Restock: true)], fromDebt, PaymentMethods.Cash, split,
            "Vencido", RequireOpenSession: false);
}
