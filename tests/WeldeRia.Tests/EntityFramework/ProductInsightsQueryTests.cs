/*
 * Seeds five sales of one product through TestDb, renames some of the sale lines in the database,
 * and checks that the best-seller query counts them as one product under its current name.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Products;

namespace WeldeRia.Tests.EntityFramework;

public class ProductInsightsQueryTests
{
    [Fact]
    public async Task A_renamed_product_is_one_best_seller_under_its_current_name()
    {
        using var db = new TestDb();
        var pan = db.Add(new Product { ProductName = "Pan nuevo" });
        for (var number = 1; number <= 5; number++)
        {
            db.Sale(number, 10m, productId: pan.Id);
        }
        // The first three lines keep the old name "Pan"; the last two were sold after the rename.
        using (var context = db.CreateDbContext())
        {
            context.SaleDetails.Where(d => d.SaleId > 3).ExecuteUpdate(s => s.SetProperty(d => d.ProductName, "Pan nuevo"));
        }

        // A single row with count 5 shows the lines are grouped by product, not by the name stored
        // on each line.
        var row = Assert.Single(await new ProductInsightsQuery(db).GetBestSellersAsync(3));
        Assert.Equal(("Pan nuevo", 5), (row.ProductName, row.SalesCount));
    }
}
