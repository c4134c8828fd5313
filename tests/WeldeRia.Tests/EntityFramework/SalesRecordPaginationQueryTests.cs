/*
 * Checks SalesRecordPaginationQuery on three sales over three days by two users: pages come newest
 * first with payments and details loaded. The customer, number, user, held-user and date filters
 * pick the same sales for the page as for the full export. A sale number sets aside the picked
 * user, customer and dates, but not the user the session is held to.
 */
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Common;
using WeldeRia.EntityFramework.Queries.SalesRecord;

namespace WeldeRia.Tests.EntityFramework;

public class SalesRecordPaginationQueryTests
{
    /// <summary>
    /// Noon, so each sale sits well inside its day.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task The_record_pages_sales_newest_first_with_their_payments_and_totals()
    {
        using var db = ThreeSales(out _);
        var query = new SalesRecordPaginationQuery(db);

        var first = await query.GetPagedSaleRowsAsync(new PaginationInfo(2, 1), new SalesRecordFilter());
        var second = await query.GetPagedSaleRowsAsync(new PaginationInfo(2, 2), new SalesRecordFilter());

        Assert.Equal((3, 2), (first.TotalItems, first.TotalPages));
        // Page size 2 puts 1003 and 1002 on page one and 1001 on page two.
        Assert.Equal([1003, 1002, 1001], first.Data.Concat(second.Data).Select(row => row.Sale.Number));
        // 1003 has one payment of its full 30 and one line.
        Assert.Equal((30m, 30m, 1), (first.Data[0].TotalSaleAmount, first.Data[0].Sale.Payments.Single().Amount, first.Data[0].Sale.SaleDetails.Count));
        Assert.True(await query.SaleNumberExistsAsync(1002));
        Assert.False(await query.SaleNumberExistsAsync(1004));
        Assert.Equal("Ana", Assert.Single(await query.CustomerFilterQuery("an")).CustomerName);
    }

    [Theory]
    [InlineData(true, null, null, null, null, null, new[] { 1003, 1002 })]
    [InlineData(false, null, 1, null, null, null, new[] { 1003, 1001 })]
    [InlineData(false, null, null, null, 1, 1, new[] { 1002 })] // both days inclusive
    [InlineData(false, 1002, 1, null, null, null, new[] { 1002 })] // a number leaves the picked user aside
    [InlineData(true, 1001, null, null, 2, null, new[] { 1001 })] // and the customer and dates
    [InlineData(false, 1002, null, 1, null, null, new int[0])] // never the user the session is held to
    public async Task The_filters_pick_the_sales_for_the_page_and_the_export(
        bool ana, int? number, int? userId, int? onlyUserId, int? fromDay, int? toDay, int[] expected)
    {
        // StartDate is the day's midnight and EndDate the last tick of its day, so days 1 to 1
        // keep 1002 at noon.
        using var db = ThreeSales(out var customerId);
        var filter = new SalesRecordFilter
        {
            CustomerId = ana ? customerId : null, SaleNumber = number, UserId = userId, OnlyUserId = onlyUserId,
            StartDate = fromDay is { } from ? Day.AddDays(from).Date : null,
            EndDate = toDay is { } to ? Day.AddDays(to).Date.AddDays(1).AddTicks(-1) : null,
        };
        var query = new SalesRecordPaginationQuery(db);

        Assert.Equal(expected, (await query.GetPagedSaleRowsAsync(new PaginationInfo(10, 1), filter)).Data.Select(row => row.Sale.Number));
        // The export takes the same filter and yields the same sales in the same order as the
        // page.
        Assert.Equal(expected, (await query.GetAllSalesAsync(filter)).Select(sale => sale.Number));
    }

    // 1001 on day 0 by user 1; 1002 on day 1 by user 2 to Ana; 1003 on day 2 by user 1 to Ana.
    private static TestDb ThreeSales(out int customerId)
    {
        // Numbers rise with the days, so newest first is also highest number first.
        var db = new TestDb();
        customerId = db.Add(new Customer { CustomerName = "Ana" }).Id;
        db.Sale(1001, 10, Day, userId: 1);
        db.Sale(1002, 20, Day.AddDays(1), customerId, userId: 2);
        db.Sale(1003, 30, Day.AddDays(2), customerId, userId: 1);
        return db;
    }
}
