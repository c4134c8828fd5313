/*
 * Tests SalesReportQuery.LoadAsync with SalesReport.Build over two neighbouring one-day ranges.
 * Each range takes only the sales and returns dated inside it for its categories, payment methods
 * and totals, and ChangeOf compares the two days' net sales.
 */
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Reports;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Queries.Reports;

namespace WeldeRia.Tests.EntityFramework;

public class SalesReportQueryTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    [Fact]
    public async Task Two_days_load_their_own_sales_lines_payments_and_returns_for_the_comparison()
    {
        using var db = new TestDb();
        var pan = db.Add(new Product { ProductName = "Pan", Category = new Category { CategoryName = "Panes" } });
        var sold = db.Sale(1001, 20, Day.AddHours(9), productId: pan.Id, quantity: 2);
        // At 23.9 hours this sale still falls on the first day.
        db.Sale(1002, 30, Day.AddHours(23.9), method: PaymentMethods.Card);
        db.Sale(1003, 40, Day.AddDays(1).AddHours(10));
        db.Sale(1004, 50, Day.AddDays(2));
        // The return is dated on the second day, so it counts there, not on its sale's day.
        db.Add(new SaleReturn
        {
            SaleId = sold.Id, ReturnDateTime = Day.AddDays(1).AddHours(11), RefundMethod = PaymentMethods.Cash, RefundAmount = 10,
            Lines = { new SaleReturnLine { SaleDetailId = sold.SaleDetails.Single().Id, Quantity = 1, Amount = 10 } },
        });
        var query = new SalesReportQuery(db);

        // 1004 sits exactly at the second range's end and isn't counted, so the end is exclusive.
        var first = SalesReport.Build(await query.LoadAsync(new ReportRange(Day, Day.AddDays(1), false), ReportGranularity.Hour, TimeZoneInfo.Utc));
        var second = SalesReport.Build(await query.LoadAsync(new ReportRange(Day.AddDays(1), Day.AddDays(2), false), ReportGranularity.Hour, TimeZoneInfo.Utc));

        Assert.Equal((2, 50m, 0m), (first.Totals.SalesCount, first.Totals.NetSales, first.Totals.Returns));
        // A line with no product falls under "Producto varios".
        Assert.Equal(["Panes", "Producto varios"], first.Categories.Select(row => row.Name).Order());
        Assert.Equal([PaymentMethods.Cash, PaymentMethods.Card], first.Methods.Select(row => row.Method).Order());
        // 40 sold less the 10 returned gives 30 net.
        Assert.Equal((1, 10m, 30m), (second.Totals.SalesCount, second.Totals.Returns, second.Totals.NetSales));
        // 30 against 50 is a change of −20, or −40 percent.
        Assert.Equal(-40m, SalesReport.ChangeOf(second.Totals.NetSales, first.Totals.NetSales));
    }
}
