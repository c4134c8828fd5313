using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Models;

namespace WeldeRia.EntityFramework.Queries.Customers
{
    public static class SaleTicketBalanceQuery
    {
        //-----------------------------------------
        // The customer balance standing after the given invoice, for the
        // printed ticket. A normal invoice reads the after-balance its own
        // balance movement recorded, and the balance just BEFORE it is that same
        // movement's before-balance: the snapshot travels with the movement, so
        // ordinary invoices never read another Sale's account. Only an invoice
        // logged without a movement falls back to the nearest earlier or later
        // balance-moving activity, then to the live balance.
        //---------------------------------------------
        public static Task<SaleTicketBalance?> ReadAsync(IDbContextFactory<ZenravanDbContext> contextFactory, int saleId, bool includePrevious)
        {
            return Task.Run(() =>
            {
                using ZenravanDbContext context = contextFactory.CreateDbContext();
                return Read(context, saleId, includePrevious);
            });
        }

        //-----------------------------------------
        // The reading itself against an already-open context. Returns null when
        // neither an own movement, nor an earlier or later movement, nor
        // the live balance can provide the standing, so the ticket prints
        // blank rather than wrong.
        //---------------------------------------------
        public static SaleTicketBalance? Read(ZenravanDbContext context, int saleId, bool includePrevious)
        {
            var sale = context.Sales
                .IgnoreAutoIncludes()
                .Where(s => s.Id == saleId)
                .Select(s => new { s.CustomerId, s.SaleDateTime })
                .SingleOrDefault();
            // A missing sale or a sale with no customer prints no balance.
            if (sale?.CustomerId is not { } customerId)
                return null;

            // The sale's own balance movement already holds the true before/after
            // balance, so a normal invoice reads it rather than reconstructing from
            // other Sales. Only sale movements are read here, so the printed
            // after-balance stays the sale's own standing. An invoice logged
            // without a movement falls through to a reconstruction against the
            // movements nearest it.
            var ownMovement = context.CustomerBalanceMovements
                .IgnoreAutoIncludes()
                .Where(m => m.CustomerId == customerId
                    && m.SaleId == saleId
                    && m.MovementType == CustomerBalanceMovementType.CreditSale)
                .Select(m => new { m.BalanceBefore, m.BalanceAfter })
                .FirstOrDefault();
            // Only the first matching sale movement is read; the before-balance is passed through
            // so the previous balance can be printed alongside.
            if (ownMovement is not null)
                return SaleTicketBalance.Create(ownMovement.BalanceAfter, ownMovement.BalanceBefore, includePrevious);

            // The nearest earlier movement's after-balance is taken as the standing; same-time
            // movements are ordered by id so the latest one wins.
            var fromMovementBefore = context.CustomerBalanceMovements
                .IgnoreAutoIncludes()
                .Where(m => m.CustomerId == customerId && m.MovementDateTime < sale.SaleDateTime)
                .OrderByDescending(m => m.MovementDateTime)
                .ThenByDescending(m => m.Id)
                .Select(m => (decimal?)m.BalanceAfter)
                .FirstOrDefault();
            // With nothing earlier, the nearest movement at or after the sale supplies its
            // before-balance, which is the standing the sale left behind.
            fromMovementBefore ??= context.CustomerBalanceMovements
                .IgnoreAutoIncludes()
                .Where(m => m.CustomerId == customerId && m.MovementDateTime >= sale.SaleDateTime)
                .OrderBy(m => m.MovementDateTime)
                .ThenBy(m => m.Id)
                .Select(m => (decimal?)m.BalanceBefore)
                .FirstOrDefault();
            decimal? balanceAfter = fromMovementBefore ?? context.Customers
                .IgnoreAutoIncludes()
                .Where(c => c.Id == customerId)
                .Select(c => (decimal?)c.Balance)
                .FirstOrDefault();
            // Null only when the customer row itself is gone, since the live balance is otherwise
            // always found.
            if (balanceAfter is not { })
                return null;

            // No previous balance is known on these fallback paths, so none is passed even when
            // includePrevious is set.
            return SaleTicketBalance.Create(balanceAfter.Value, null, includePrevious);
        }
    }
}
