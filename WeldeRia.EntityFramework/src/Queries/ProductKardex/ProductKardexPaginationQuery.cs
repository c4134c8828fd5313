/*
 * Reads product inventory movements with their product and sale, optionally narrowed to one
 * product and a date range, newest Id first, either as one page with totals or as a full list. It
 * also searches products by a name fragment. Each call opens and disposes its own context on a
 * thread-pool task.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Common;

namespace WeldeRia.EntityFramework.Queries.ProductKardex
{
    public class ProductKardexPaginationQuery
    {
        private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

        public ProductKardexPaginationQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<PagedResult<ProductInventoryMovement>> GetPagedMovementsAsync(PaginationInfo paginationInfo, MovementFilter? movementFilter = null)
        {
            return await Task.Run(() =>
            {
                using ZenravanDbContext context = _contextFactory.CreateDbContext();
                IQueryable<ProductInventoryMovement> query = Movements(context);

                // Each filter is applied only when both the filter object and that value exist;
                // both date bounds are inclusive.
                if(movementFilter != null)
                {
                    if (movementFilter.ProductId.HasValue)
                        query = query.Where(m => m.ProductId == movementFilter.ProductId);
                }

                if (movementFilter != null)
                {
                    if (movementFilter.StartDate.HasValue)
                        query = query.Where(m => m.MovementDateTime >= movementFilter.StartDate);
                }

                if (movementFilter != null)
                {
                    if (movementFilter.EndDate.HasValue)
                        query = query.Where(m => m.MovementDateTime <= movementFilter.EndDate);
                }

                // The count is taken after filtering and before paging, so TotalItems covers every
                // match, not just this page.
                int count = query.Count();
                // With 45 matches and PageSize 20 this gives Math.Ceiling(2.25) = 3 pages; with no
                // matches it gives 0.
                int totalPages = (int)Math.Ceiling((double)count / paginationInfo.PageSize);
                // PageNumber is 1-based: page 3 with size 20 skips 40 rows and returns the
                // remaining 5. Ordering by Id before Skip keeps the pages consistent between
                // calls.
                List<ProductInventoryMovement> productMovements = query.OrderByDescending(m => m.Id)
                    .Skip((paginationInfo.PageNumber - 1) * paginationInfo.PageSize)
                    .Take(paginationInfo.PageSize)
                    .ToList();

                PagedResult<ProductInventoryMovement> pagedResult = new PagedResult<ProductInventoryMovement>
                {
                    Data = productMovements,
                    TotalItems = count,
                    TotalPages = totalPages,
                };

                return pagedResult;
            });
        }

        public async Task<List<ProductInventoryMovement>> GetAllMovementsAsync(MovementFilter? movementFilter = null)
        {
            return await Task.Run(() =>
            {
                using ZenravanDbContext context = _contextFactory.CreateDbContext();
                IQueryable<ProductInventoryMovement> query = Movements(context);

                if (movementFilter != null)
                {
                    if (movementFilter.ProductId.HasValue)
                        query = query.Where(m => m.ProductId == movementFilter.ProductId);
                }

                if (movementFilter != null)
                {
                    if (movementFilter.StartDate.HasValue)
                        query = query.Where(m => m.MovementDateTime >= movementFilter.StartDate);
                }

                if (movementFilter != null)
                {
                    if (movementFilter.EndDate.HasValue)
                        query = query.Where(m => m.MovementDateTime <= movementFilter.EndDate);
                }
                
                // Same filters and order as the paged query, but every matching row is returned.
                return query.OrderByDescending(m => m.Id).ToList();
            });
        }

        /// <summary>
        /// IgnoreAutoIncludes drops the model's automatic includes, so only Product and Sale are
        /// loaded with each movement.
        /// </summary>
        private static IQueryable<ProductInventoryMovement> Movements(ZenravanDbContext context)
        {
            return context.ProductInventoryMovements.IgnoreAutoIncludes()
                .Include(m => m.Product)
                .Include(m => m.Sale);
        }

        public async Task<List<Product>> ProductFilterQuery(string searchString)
        {
            // The context is created asynchronously inside Task.Run, unlike the other methods of
            // this class.
            return await Task.Run(async () =>
            {
                using ZenravanDbContext context = await _contextFactory.CreateDbContextAsync();

                // The %…% pattern matches the text anywhere in the name; % or _ typed by the user
                // act as wildcards, and an empty or null search string (formatted as empty)
                // matches every product.
                return await context.Products.Where(p => EF.Functions.Like(p.ProductName,
                string.Format("%{0}%", searchString))).ToListAsync();
            });
        }
    }
}
