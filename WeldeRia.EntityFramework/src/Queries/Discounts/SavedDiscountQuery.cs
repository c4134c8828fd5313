/*
 * Lists, checks, adds, updates and deletes saved discounts; every call creates its own context
 * inside Task.Run and disposes it when the work ends. Names are trimmed before they are stored and
 * before the uniqueness check.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;

namespace WeldeRia.EntityFramework.Queries.Discounts;

public class SavedDiscountQuery
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public SavedDiscountQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public Task<List<SavedDiscount>> GetAllAsync()
    {
        return Task.Run(() =>
        {
            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            // All rows are loaded first and then sorted in memory, so the order follows the
            // current culture ignoring case rather than the database collation.
            return context.SavedDiscounts.AsNoTracking()
                .ToList()
                .OrderBy(discount => discount.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        });
    }

    public Task<bool> NameIsTakenAsync(string name, int? exceptId = null)
    {
        return Task.Run(() =>
        {
            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            string trimmed = name.Trim();
            // A null exceptId becomes 0, so only a row with Id 0 would be excluded; passing an id
            // lets an edited discount keep its own name. The equality is evaluated by the
            // database.
            return context.SavedDiscounts.Any(discount => discount.Name == trimmed && discount.Id != (exceptId ?? 0));
        });
    }

    public Task AddAsync(string name, SavedDiscountKind kind, decimal value)
    {
        return Task.Run(() =>
        {
            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            // Nothing here checks the name for duplicates.
            context.SavedDiscounts.Add(new SavedDiscount
            {
                Name = name.Trim(),
                Kind = kind,
                Value = value
            });
            context.SaveChanges();
        });
    }

    public Task UpdateAsync(int id, string name, SavedDiscountKind kind, decimal value)
    {
        return Task.Run(() =>
        {
            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            SavedDiscount? discount = context.SavedDiscounts
                .SingleOrDefault(discount => discount.Id == id);

            // An unknown id returns quietly with nothing saved.
            if (discount is null)
                return;

            discount.Name = name.Trim();
            discount.Kind = kind;
            discount.Value = value;
            context.SaveChanges();
        });
    }

    public Task DeleteAsync(int id)
    {
        return Task.Run(() =>
        {
            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            SavedDiscount? discount = context.SavedDiscounts
                .SingleOrDefault(discount => discount.Id == id);

            // Deleting an id that no longer exists does nothing.
            if (discount is null)
                return;

            context.SavedDiscounts.Remove(discount);
            context.SaveChanges();
        });
    }
}
