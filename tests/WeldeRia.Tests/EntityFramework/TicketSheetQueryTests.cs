/*
 * Checks that TicketSheetQuery.ReadAsync returns the linked customer's current address and phone
 * for a sale, the shared None value for a sale without a customer, and null for an unknown sale
 * id.
 */
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Sale;

namespace WeldeRia.Tests.EntityFramework;

public class TicketSheetQueryTests
{
    [Fact]
    public async Task The_sheet_ticket_reads_the_customers_address_and_phone_as_they_are_now()
    {
        using var db = new TestDb();
        var customer = db.Add(new Customer { CustomerName = "Ana", Address = "Calle 1", Phone = "555" });
        var toAna = db.Sale(1001, 10, customerId: customer.Id);
        var general = db.Sale(1002, 10);

        Assert.Equal(new TicketSheetDetails("Calle 1", "555"), await TicketSheetQuery.ReadAsync(db, toAna.Id));
        Assert.Same(TicketSheetDetails.None, await TicketSheetQuery.ReadAsync(db, general.Id));
        // general.Id + 1 lies past the last sale added here.
        Assert.Null(await TicketSheetQuery.ReadAsync(db, general.Id + 1));
    }
}
