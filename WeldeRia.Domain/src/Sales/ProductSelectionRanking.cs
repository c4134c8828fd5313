using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// One day's sales of one product. <paramref name="DayUtc"/> is the local
/// calendar day written at UTC midnight, so the window is plain calendar
/// arithmetic and a day counts the same wherever the clock runs.
/// </summary>
public readonly record struct ProductSalesDay(int ProductId, DateTime DayUtc, long SaleCount);

/// <summary>
/// The product selection panel's order: what sells now first,
/// what stopped selling recently next, idle merchandise at the end. Pure
/// domain logic the UI only calls.
/// </summary>
public static class ProductSelectionRanking
{
    /// <summary>The panel's lookback window, current day included.</summary>
    public const int LookbackDays = 30;

    /// <summary>Each this many days old a sale counts half.</summary>
    public const double HalfLifeDays = 14d;

    /// <summary>The window's first day: today's day and the previous 29.</summary>
    public static DateTime WindowStartUtc(DateTime nowUtc) => nowUtc.Date.AddDays(-(LookbackDays - 1));

    /// <summary>
    /// The products ordered for the panel. <paramref name="sales"/> holds one
    /// row per product and day inside the window (days older contribute
    /// nothing here). Products that sold share one score per ticket sold,
    /// recent days counting more; the rest carry 0. Ties go by Id, highest
    /// first.
    /// </summary>
    public static List<Product> Order(
        IEnumerable<Product> products, IEnumerable<ProductSalesDay> sales, DateTime nowUtc)
    {
        // Both bounds are whole days, so the window is always 30 calendar days whatever the time
        // of nowUtc.
        var firstDay = WindowStartUtc(nowUtc);
        var today = nowUtc.Date;
        // Rows outside the window or with no sales are dropped here even if the caller passes
        // them.
        var scores = sales
            .Where(day => day.DayUtc.Date >= firstDay && day.DayUtc.Date <= today && day.SaleCount > 0)
            .GroupBy(day => day.ProductId)
            .ToDictionary(group => group.Key, group => group.Sum(day => day.SaleCount
                * Math.Pow(0.5, (today - day.DayUtc.Date).TotalDays / HalfLifeDays)));
        // Id last: the score ties constantly (everything idle scores 0) and a
        // sort that cannot decide leaves the panel shuffling between renders.
        return products
            .OrderByDescending(product => scores.GetValueOrDefault(product.Id))
            .ThenByDescending(product => product.Id)
            .ToList();
    }
}
