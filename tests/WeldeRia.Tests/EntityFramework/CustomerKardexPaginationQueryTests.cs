/*
 * Checks CustomerKardexPaginationQuery: one customer's balance movements come back a page at a
 * time, newest first, each row naming the sale or payment method behind it. The unfiltered list
 * covers every customer, and the customer filter matches loosely.
 */
using System.Globalization;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Common;
using WeldeRia.EntityFramework.Queries.CustomerKardex;
using WeldeRia.EntityFramework.Queries.Customers;

namespace WeldeRia.Tests.EntityFramework;

public class CustomerKardexPaginationQueryTests
{
    [Fact]
    public async Task A_customers_movements_page_newest_first_naming_the_sale_or_the_method()
    {
        using var db = new TestDb();
        var crud = new CrudService(db);
        // Ana opens at 40, rises to 40 + 70 = 110 with the credit sale and falls to 110 − 20 = 90
        // with the payment: three movements.
        await crud.AddCustomerAndCreateInitialBalanceMovementAsync(new Customer { CustomerName = "Ana", Balance = 40 });
        await crud.AddCustomerAndCreateInitialBalanceMovementAsync(new Customer { CustomerName = "Luis", Balance = 5 });
        var ana = (await crud.GetItems<Customer>()).Single(c => c.CustomerName == "Ana").Id;
        var sale = db.Sale(1001, 70, customerId: ana, method: PaymentMethods.Credit);
        using (var context = db.CreateDbContext())
        {
            await CustomerDebts.AddCreditSaleAsync(context, ana, 70, sale.Id, DateTime.UtcNow);
            CustomerDebts.AddPayment(context, ana, 20, PaymentMethods.Cash, DateTime.UtcNow);
            context.SaveChanges();
        }
        var query = new CustomerKardexPaginationQuery(db);

        // Page 1 of size 2; three rows give two pages.
        var page = await query.GetPagedMovementsAsync(new PaginationInfo(2, 1), new CustomerKardexMovementFilter { CustomerId = ana });

        Assert.Equal((3, 2), (page.TotalItems, page.TotalPages));
        Assert.Equal([("Efectivo", 90m), ("Venta N.º 1001", 110m)],
            page.Data.Select(row => (row.DetailFor(CultureInfo.InvariantCulture), row.BalanceAfter)));
        // Four in all: Ana's three plus Luis's opening balance.
        Assert.Equal(4, (await query.GetAllMovementsAsync()).Count);
        // Surrounding spaces and case are ignored, so " lu " finds Luis.
        Assert.Equal("Luis", Assert.Single(await query.CustomerFilterQuery(" lu ")).CustomerName);
    }
}
