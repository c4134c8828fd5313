/*
 * Ranks every product, with its category loaded, by how often it sold. It counts, per product and
 * UTC day, the distinct sales between ProductSelectionRanking.WindowStartUtc(nowUtc) and nowUtc,
 * skipping sales that have a completing return. It then passes the products and these counts to
 * ProductSelectionRanking.Order. The blocking queries run inside Task.Run on a context that is
 * created and disposed within each call.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.EntityFramework.Queries.Sale
{
    public class ProductSelectionQuery
    {
        private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

        public ProductSelectionQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public Task<List<Product>> GetProductsAsync(DateTime nowUtc)
        {
            return Task.Run(() =>
            {
                using var context = _contextFactory.CreateDbContext();
                var sinceUtc = ProductSelectionRanking.WindowStartUtc(nowUtc);

                var billedProductDays =
                    (from detail in context.SaleDetails.AsNoTracking()
                     join sale in context.Sales.IgnoreAutoIncludes() on detail.SaleId equals sale.Id
                     where sale.SaleDateTime >= sinceUtc
                           && sale.SaleDateTime <= nowUtc
                           && detail.Quantity > 0
                           && detail.ProductId != null
                           && !context.SaleReturns.Any(r => r.SaleId == sale.Id && r.CompletesSale)
                     select new
                     {
                         ProductId = detail.ProductId,
                         detail.SaleId,
                         DayUtc = sale.SaleDateTime.Date
                     })
                    .Distinct()
                    .GroupBy(receipt => new { receipt.ProductId, receipt.DayUtc })
                    .Select(group => new
                    {
                        group.Key.ProductId,
                        group.Key.DayUtc,
                        SaleCount = group.LongCount()
                    })
                    .ToList();

                return ProductSelectionRanking.Order(
                    context.Products.IgnoreAutoIncludes()
                        .AsNoTracking()
                        .Include(product => product.Category)
                        .ToList(),
                    billedProductDays.Select(day =>
                        new ProductSalesDay(day.ProductId.Value, day.DayUtc, day.SaleCount)),
                    nowUtc);
            });
        }
    }
}
