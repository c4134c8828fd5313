using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Sales;

public sealed record PriceChange(string ProductName, decimal Before, decimal After);

/// <summary>What changed in the store since these lines were set aside — read only, nothing here
/// touches the kept sale.</summary>
public sealed record TicketReview(
    IReadOnlyList<string> Deleted,
    IReadOnlyList<string> Inactive,
    IReadOnlyList<PriceChange> Repriced)
{
    public bool HasChanges => Deleted.Count > 0 || Inactive.Count > 0 || Repriced.Count > 0;

    public static TicketReview None { get; } = new([], [], []);
}

/// <summary>
/// The naming of held sale tickets, and the explanation of what changed in the catalog since a
/// held sale's lines were set aside.
/// </summary>
public static class HeldSales
{
    /// <summary>The word every ticket's name starts with.</summary>
    public const string TicketPrefix = "Ticket";

    public static string TicketName(int number) => $"{TicketPrefix} {number}";

    /// <summary>The number the next fresh sale is named with — one past the highest number among
    /// the tickets that are open right now, so two open tickets never share a name.</summary>
    public static int NextTicketNumber(IEnumerable<int> numbersOpen)
    {
        ArgumentNullException.ThrowIfNull(numbersOpen);

        // With no open tickets the first number is 1; numbers freed by closed tickets below the
        // highest are not reused, so open 1 and 4 give 5.
        return numbersOpen.DefaultIfEmpty(0).Max() + 1;
    }

    /// <summary>"3 productos" / "1 producto" — the line count a tab and a confirmation both state.</summary>
    public static string DescribeCount(int lines)
        => lines == 1 ? "1 producto" : $"{lines} productos";

    /// <summary>What hovering a tab shows: the customer named on it when there is one, and always
    /// what the ticket holds and what it is worth.</summary>
    public static string TabToolTip(string? customerName, int lines, string total)
        => !string.IsNullOrWhiteSpace(customerName)
            ? $"{customerName} · {DescribeCount(lines)} · {total}"
            : DescribeCount(lines) + " · " + total;

    public static string DescribeDelete(string ticketName, int lines)
        => $"¿Eliminar \"{ticketName}\"? Tiene {DescribeCount(lines)}.";

    /// <summary>
    /// Compares the kept lines against the current catalog snapshot, looked up by product id. A
    /// product missing from the snapshot reads as deleted. This only reads the snapshot; it writes
    /// nothing and changes nothing about the lines kept. A line that already carries its own
    /// price is not called repricing.
    /// </summary>
    public static TicketReview Review(IEnumerable<HeldSaleLine> lines, IReadOnlyDictionary<int, CartProductSnapshot> current)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(current);

        var deleted = new List<string>();
        var inactive = new List<string>();
        var repriced = new List<PriceChange>();

        foreach (var line in lines.OrderBy(line => line.Position))
        {
            // A line with no product id has nothing to compare against the catalog and is never
            // reported.
            if (line.ProductId is not { } productId)
            {
                continue;
            }

            if (!current.TryGetValue(productId, out var product))
            {
                // The name kept on the line is used here because the catalog no longer has one to
                // give.
                deleted.Add(line.ProductName);
            }
            else if (!product.IsActive)
            {
                // An inactive product is reported as such even if its price also changed; the
                // checks stop at the first that applies.
                inactive.Add(product.ProductName);
            }
            else if (line.ChangedUnitPrice is null && product.UnitPrice != line.UnitPrice)
            {
                // Before is the price the line was kept at, After the catalog's current price.
                repriced.Add(new PriceChange(product.ProductName, line.UnitPrice, product.UnitPrice));
            }
        }

        return new TicketReview(deleted, inactive, repriced);
    }

    /// <summary>
    /// The message shown for a ticket that no longer matches the catalog, naming the products and
    /// the real amounts — repeated products collapse to a single mention.
    /// </summary>
    public static string Describe(TicketReview review, Func<decimal, string> money)
    {
        ArgumentNullException.ThrowIfNull(review);
        ArgumentNullException.ThrowIfNull(money);

        var parts = new List<string>();

        if (review.Deleted.Count > 0)
        {
            parts.Add(Removed(review.Deleted, "se eliminó de Productos", "se eliminaron de Productos"));
        }

        if (review.Inactive.Count > 0)
        {
            parts.Add(Removed(review.Inactive, "está inactivo en Productos", "están inactivos en Productos"));
        }

        // The same product on several lines is mentioned once, with the amounts from its first
        // line in position order.
        var repriced = review.Repriced.DistinctBy(change => change.ProductName).ToList();

        if (repriced.Count == 1)
        {
            var change = repriced[0];
            parts.Add($"Se actualizó el precio de \"{change.ProductName}\": {money(change.Before)} → {money(change.After)}.");
        }
        else if (repriced.Count > 1)
        {
            var list = repriced.Select(change => $"\"{change.ProductName}\" ({money(change.Before)} → {money(change.After)})").ToList();
            parts.Add("Se actualizó el precio de " + JoinAll(list) + ".");
        }

        // Empty when the review holds no changes; callers can check HasChanges first.
        return string.Join(" ", parts);
    }

    private static string Removed(IReadOnlyList<string> names, string becauseOne, string becauseMany)
    {
        // Names are deduplicated by exact text, so the same name with different spacing or case
        // appears twice.
        var list = names.Distinct().Select(name => "\"" + name + "\"").ToList();

        return list.Count == 1
            ? $"Se quitó {list[0]} del ticket porque {becauseOne}."
            : $"Se quitaron {JoinAll(list)} del ticket porque {becauseMany}.";
    }

    private static string JoinAll(IReadOnlyList<string> items)
        => items.Count == 1 ? items[0] : string.Join(", ", items.Take(items.Count - 1)) + " y " + items[^1];
}
