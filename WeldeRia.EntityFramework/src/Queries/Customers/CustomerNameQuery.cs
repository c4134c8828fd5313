/*
 * Lists customer names from a short-lived context created for each call, optionally leaving one
 * customer out, and runs the query on a thread-pool thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WeldeRia.EntityFramework.Queries.Customers
{
    public class CustomerNameQuery
    {
        private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<ZenravanDbContext> _contextFactory;

        public CustomerNameQuery(Microsoft.EntityFrameworkCore.IDbContextFactory<ZenravanDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// With a null id the filter's first test holds for every row, so all names come back; no
        /// ordering is applied.
        /// </summary>
        public async Task<List<string>> GetNamesAsync(int? exceptCustomerId = null)
        {
            return await Task.Run(() =>
            {
                using ZenravanDbContext context = _contextFactory.CreateDbContext();
                // Selecting only the name keeps customer entities from being loaded or tracked.
                return context.Customers
                    .Where(customer => exceptCustomerId == null || customer.Id != exceptCustomerId.Value)
                    .Select(customer => customer.CustomerName)
                    .ToList();
            });
        }
    }
}
