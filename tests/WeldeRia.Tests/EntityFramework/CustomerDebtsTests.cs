/*
 * Tests CustomerDebts on a migrated in-memory database: a credit sale raises a customer's balance,
 * and a payment in a foreign currency settles it inside the open cash shift. A foreign payment
 * whose figures no longer agree is refused before anything is tracked. The first test also reads
 * the shift totals through CashSessionQuery to check how the dollars and the change split between
 * drawers.
 */
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Queries.CashRegister;
using WeldeRia.EntityFramework.Queries.Customers;

namespace WeldeRia.Tests.EntityFramework;

public class CustomerDebtsTests
{
    [Fact]
    public async Task A_credit_sale_raises_the_debt_and_twenty_dollars_settle_it_with_change_in_the_open_shift()
    {
        using var db = new TestDb();
        // OpenAsync returns the new session id, which the payment's movement is expected to carry;
        // the opening 50 is what the change is paid from.
        var shift = await new CashSessionQuery(db).OpenAsync(new CashSession { OpenedAtUtc = DateTime.UtcNow, OpeningAmount = 50 }, []);
        var customer = db.Add(new Customer { CustomerName = "Ana", Balance = 30 });
        // db.Sale only stores the sale; the balance moves with AddCreditSaleAsync below.
        var sale = db.Sale(1001, 70, customerId: customer.Id, method: PaymentMethods.Credit);

        using (var context = db.CreateDbContext())
        {
            // 30 + 70 = 100, the balance the payment of 100 then brings to 0.
            await CustomerDebts.AddCreditSaleAsync(context, customer.Id, 70, sale.Id, DateTime.UtcNow);
            // 20 dollars at 7 are 140 for a debt of 100: 40 back in the main currency.
            CustomerDebts.AddPayment(context, customer.Id, 100, PaymentMethods.Cash, DateTime.UtcNow,
                currencyCode: "USD", exchangeRate: 7, foreignAmount: 20, mainChange: 40);
            // AddPayment stages its changes on the context, and this SaveChanges writes them.
            context.SaveChanges();
        }

        using (var context = db.CreateDbContext())
        {
            Assert.Equal(0, context.Customers.Single().Balance);
            // The credit sale carries no session id, while the payment is tied to the shift that
            // was open.
            Assert.Equal(
                [(CustomerBalanceMovementType.CreditSale, 30m, 100m, (int?)null), (CustomerBalanceMovementType.Payment, 100m, 0m, shift)],
                context.CustomerBalanceMovements.OrderBy(m => m.Id).AsEnumerable()
                    .Select(m => (m.MovementType, m.BalanceBefore, m.BalanceAfter, m.CashSessionId)));
        }
        // 100 at a rate of 7 is 14.2857 dollars, which the totals carry rounded to two places.
        var totals = await new CashSessionQuery(db).GetSessionTotalsAsync(shift);
        // In dollars the payment counts the 14.29 the debt took, not the change.
        Assert.Equal(("USD", 14.29m), (Assert.Single(totals.CustomerPaymentsByMethod).CurrencyCode, totals.CustomerPaymentsByMethod[0].ForeignTotal));
        // The change leaves the main drawer: 50 - 40; the dollars land in their own.
        Assert.Equal((40m, 10m, 20m), (totals.ForeignPaymentChange, totals.CurrencyInputs[0].ExpectedAmount, totals.CurrencyInputs[1].ExpectedAmount));
    }

    /// <summary>
    /// In the accepted case 20 × 7 = 140 covers 100 and leaves 40; each row changes one of amount,
    /// rate or change so the figures no longer agree.
    /// </summary>
    [Theory]
    [InlineData(90, 7, 40)] // the debt 20 dollars pay is no longer 90
    [InlineData(100, 7, 30)] // nor is the change
    [InlineData(100, 0, 40)] // no rate
    public void A_foreign_payment_the_balance_no_longer_backs_is_refused(decimal amount, decimal rate, decimal mainChange)
    {
        using var db = new TestDb();
        var customer = db.Add(new Customer { CustomerName = "Ana", Balance = 100 });
        using var context = db.CreateDbContext();

        // ThrowsAny accepts any SystemException subtype, so the exact exception type isn't fixed
        // here.
        Assert.ThrowsAny<SystemException>(() => CustomerDebts.AddPayment(context, customer.Id, amount, PaymentMethods.Cash,
            DateTime.UtcNow, currencyCode: "USD", exchangeRate: rate, foreignAmount: 20, mainChange: mainChange));
        // The refusal leaves no movement tracked, so a later SaveChanges on this context would
        // write none.
        Assert.Empty(context.ChangeTracker.Entries<CustomerBalanceMovement>());
    }
}
