using Microsoft.EntityFrameworkCore;

namespace WeldeRia.EntityFramework.Queries.Sale;

/// <summary>
/// What the bordered (sheet) ticket prints about the sale's customer beyond the name.
/// </summary>
public sealed record TicketSheetDetails(string? CustomerAddress, string? CustomerPhone)
{
    /// <summary>Nothing to print: a general-customer sale, or a roll ticket that never asks.</summary>
    public static TicketSheetDetails None { get; } = new(null, null);
}

/// <summary>
/// Reads the customer's address and phone for a sale's sheet ticket.
/// </summary>
public static class TicketSheetQuery
{
    /// <summary>
    /// The customer's current address and phone, <see cref="TicketSheetDetails.None"/> for a sale
    /// without a customer (or whose customer is gone), and null when the sale is not found.
    /// </summary>
    public static Task<TicketSheetDetails?> ReadAsync(IDbContextFactory<ZenravanDbContext> contextFactory, int saleId)
    {
        return Task.Run(() =>
        {
            using var context = contextFactory.CreateDbContext();
            var sale = context.Sales.IgnoreAutoIncludes()
                .Where(s => s.Id == saleId)
                .Select(s => new { s.CustomerId })
                .SingleOrDefault();
            if (sale is null)
                return null;

            return context.Customers
                .Where(c => c.Id == sale.CustomerId)
                .Select(c => new TicketSheetDetails(c.Address, c.Phone))
                .SingleOrDefault() ?? TicketSheetDetails.None;
        });
    }
}
