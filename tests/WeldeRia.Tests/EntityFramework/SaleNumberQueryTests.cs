/*
 * Checks SaleNumberQuery.NextNumber: an empty database starts at 1001, each sale takes the next
 * number, and a DocumentNumbering row with MinimumNext lifts the next number to that floor.
 */
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Sale;

namespace WeldeRia.Tests.EntityFramework;

public class SaleNumberQueryTests
{
    [Fact]
    public void Each_sale_takes_the_next_number_from_where_a_new_database_or_the_numbering_starts()
    {
        using var db = new TestDb();

        Assert.Equal(1001, Checkout(db));
        Assert.Equal(1002, Checkout(db));
        // Once the floor of 5000 is set, the next sale jumps to it and counting goes on from
        // there.
        db.Add(new DocumentNumbering { Document = DocumentNumbering.Sale, MinimumNext = 5000 });
        Assert.Equal(5000, Checkout(db));
        Assert.Equal(5001, Checkout(db));
    }

    // As the checkout does: the number is read inside the transaction that stores the sale.
    private static int Checkout(TestDb db)
    {
        using var context = db.CreateDbContext();
        using var transaction = context.Database.BeginTransaction();
        // Read after BeginTransaction, so the number and the insert of its sale commit together.
        var number = SaleNumberQuery.NextNumber(context);
        context.Sales.Add(new Sale { Number = number, PaymentMethod = "Efectivo" });
        context.SaveChanges();
        transaction.Commit();
        return number;
    }
}
