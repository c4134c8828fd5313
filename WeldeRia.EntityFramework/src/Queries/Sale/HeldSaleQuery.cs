/*
 * Keeps the sales a till has put on hold as tickets with their lines, and marks the ticket on
 * screen through the IsOnScreen flag. Every method opens its own context, so calls share no
 * tracked state, and the asynchronous ones run on the thread pool. OpenNewAsync and ShowAsync
 * rewrite IsOnScreen across all tickets with one set-based update. Save writes a ticket's header
 * and lines back in one transaction.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework;

namespace WeldeRia.EntityFramework.Queries.Sale;

public class HeldSaleQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory = contextFactory;

    public Task<List<HeldSale>> GetAllAsync()
    {
        return Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            // Tickets come back with their lines, ordered by Position and then by Id, so tickets
            // with equal Position keep a stable order.
            return context.HeldSales
                .Include(h => h.Lines)
                .AsNoTracking()
                .OrderBy(h => h.Position)
                .ThenBy(h => h.Id)
                .ToList();
        });
    }

    public Task<HeldSale> OpenNewAsync(DateTime utcNow)
    {
        return Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            // SaveChanges fills in the generated Id, so the returned ticket can be passed to Save
            // later.
            // The new ticket is named one past the highest ticket number open now, and it becomes
            // the ticket on screen.
            var numbers = context.HeldSales.Select(h => h.Name).AsEnumerable()
                .Select(name => name.StartsWith(HeldSales.TicketPrefix + " ", StringComparison.Ordinal)
                    && int.TryParse(name[(HeldSales.TicketPrefix.Length + 1)..], out var number) ? number : 0);
            // This update runs at once as its own statement, outside SaveChanges. The deferred
            // name query above only executes when numbers.ToList() is called below.
            context.HeldSales.ExecuteUpdate(h => h.SetProperty(x => x.IsOnScreen, false));
            // Names not of the form prefix, space, integer count as 0. With prefix P, the names P
            // 3, P 7 and Walk-in give 3, 7 and 0.
            var ticket = new HeldSale
            {
                Name = HeldSales.TicketName(HeldSales.NextTicketNumber(numbers.ToList())),
                HeldAtUtc = utcNow,
                IsOnScreen = true
            };
            context.HeldSales.Add(ticket);
            context.SaveChanges();
            return ticket;
        });
    }

    public Task<HeldSale?> ShowAsync(int ticketId)
    {
        return Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            // The ticket shown is the one resumed at the next start.
            context.HeldSales.ExecuteUpdate(h => h.SetProperty(x => x.IsOnScreen, x => x.Id == ticketId));
            // If ticketId matches no row, the update above leaves every ticket off screen and null
            // is returned.
            return context.HeldSales
                .Include(h => h.Lines)
                .AsNoTracking()
                .FirstOrDefault(h => h.Id == ticketId);
        });
    }

    /// <summary>
    /// Persists a ticket's header and replaces its lines in one transaction. Returns
    /// false when the ticket no longer exists (it may have been closed elsewhere).
    /// </summary>
    public bool Save(HeldSale ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);

        using var context = _contextFactory.CreateDbContext();
        // An early return of false disposes the transaction without committing, so nothing is
        // written.
        using var dbTransaction = context.Database.BeginTransaction();

        var existing = context.HeldSales.SingleOrDefault(h => h.Id == ticket.Id);
        if (existing is null)
        {
            return false;
        }

        // Only these header fields are copied, so Name, Position and IsOnScreen keep their stored
        // values.
        existing.HeldAtUtc = ticket.HeldAtUtc;
        existing.CustomerId = ticket.CustomerId;
        existing.CustomerNameSnapshot = ticket.CustomerNameSnapshot;
        existing.SaleDiscountKind = ticket.SaleDiscountKind;
        existing.SaleDiscountValue = ticket.SaleDiscountValue;
        existing.SaleDiscountName = ticket.SaleDiscountName;
        existing.DiscountAuthorizedById = ticket.DiscountAuthorizedById;
        existing.Subtotal = ticket.Subtotal;
        existing.Total = ticket.Total;

        // ExecuteDelete runs immediately inside the transaction, while the new lines are only
        // inserted at SaveChanges. A failure there before Commit therefore undoes the deletion
        // too.
        context.HeldSaleLines.Where(line => line.HeldSaleId == ticket.Id).ExecuteDelete();

        foreach (var line in ticket.Lines)
        {
            // Fresh entities are added instead of the passed lines, each bound to ticket.Id
            // whatever the line's own HeldSaleId holds.
            context.HeldSaleLines.Add(new HeldSaleLine
            {
                HeldSaleId = ticket.Id,
                Position = line.Position,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                UnitPrice = line.UnitPrice,
                ChangedUnitPrice = line.ChangedUnitPrice,
                PriceChangeAuthorizedById = line.PriceChangeAuthorizedById,
                Quantity = line.Quantity,
                AmountAsked = line.AmountAsked,
                DiscountKind = line.DiscountKind,
                DiscountValue = line.DiscountValue,
                DiscountName = line.DiscountName
            });
        }

        context.SaveChanges();
        dbTransaction.Commit();
        return true;
    }

    public Task DeleteAsync(int ticketId)
    {
        return Task.Run(() =>
        {
            using var context = _contextFactory.CreateDbContext();
            // Deleting an id that no longer exists affects no rows and does not throw.
            context.HeldSales.Where(h => h.Id == ticketId).ExecuteDelete();
        });
    }
}
