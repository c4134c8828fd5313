using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.EntityFramework.Queries.Sale;

/// <summary>
/// Works out the number of the next sale from the latest sale and the sales' numbering row.
/// </summary>
public static class SaleNumberQuery
{
    /// <summary>
    /// The number the next sale takes. Read on the checkout's context inside its open
    /// transaction, so the number and the sale are written together.
    /// </summary>
    public static int NextNumber(ZenravanDbContext context) => Read(context).NextNumber;

    private static SaleNumberState Read(ZenravanDbContext context)
    {
        var lastNumber = context.Sales.IgnoreAutoIncludes().Max(s => (int?)s.Number);
        var minimumNext = context.DocumentNumberings
            .Where(n => n.Document == DocumentNumbering.Sale)
            .Select(n => (int?)n.MinimumNext)
            .SingleOrDefault();
        // Without a numbering row the database counts from the number a new one starts at.
        return new SaleNumberState(lastNumber,
            SaleNumbering.Next(lastNumber, minimumNext ?? SaleNumbering.FirstNumberOfANewDatabase));
    }
}
