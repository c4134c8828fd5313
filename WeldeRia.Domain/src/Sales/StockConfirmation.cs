/*
 * Finds the cart products that still need the user's confirmation before a sale drives their stock
 * below zero, and builds the Spanish warning texts around them. Quantities are formatted with
 * QuantityInput.Render, using the current culture when no provider is passed.
 */
using System.Globalization;

namespace WeldeRia.Domain.Sales;

public readonly record struct StockConfirmationLine(int ProductId, string ProductName, decimal Quantity, decimal Stock, StockRule Rule);

public readonly record struct StockShortfall(int ProductId, string ProductName, decimal StockAfter);

public static class StockConfirmation
{
    public const string CheckoutConsequence = "Si cobras, su stock quedará así:";

    public const string DiscardedCodeNotice = "No se agregó el código escaneado. Elige una opción y vuelve a escanearlo.";

    /// <summary>
    /// Only MayGoNegative lines whose product is not in confirmed are checked. Lines for the same
    /// product are summed, and stock and name come from the first line. For example, lines of 3 and
    /// 4 against stock 5 request 7 and give StockAfter −2. Products whose total fits within stock
    /// are dropped.
    /// </summary>
    public static IReadOnlyList<StockShortfall> Unconfirmed(IEnumerable<StockConfirmationLine> lines, IReadOnlySet<int> confirmed)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(confirmed);
        return lines.Where(line => line.Rule == StockRule.MayGoNegative && !confirmed.Contains(line.ProductId))
            .GroupBy(line => line.ProductId)
            .Select(group => new { First = group.First(), Requested = group.Sum(line => line.Quantity) })
            .Where(product => product.Requested > product.First.Stock)
            .Select(product => new StockShortfall(product.First.ProductId, product.First.ProductName, product.First.Stock - product.Requested))
            .ToList();
    }

    /// <summary>
    /// Zero or negative stock uses the "no stock" wording. Positive stock uses "not enough stock".
    /// </summary>
    public static string AddingLead(decimal stock) => stock <= 0
        ? "El siguiente producto no tiene stock:"
        : "El siguiente producto no tiene stock suficiente:";

    public static string AddingConsequence(decimal stockAfter, IFormatProvider? provider = null) =>
        "Si lo agregas, su stock quedará en " + QuantityInput.Render(stockAfter, provider ?? CultureInfo.CurrentCulture) + ".";

    /// <summary>
    /// Singular wording is used only for exactly one product. Any other count, including zero, uses
    /// the plural.
    /// </summary>
    public static string CheckoutLead(int productCount) => productCount == 1
        ? "El siguiente producto no tiene stock suficiente."
        : "Los siguientes productos no tienen stock suficiente.";

    public static string RenderStock(decimal stock, IFormatProvider? provider = null) =>
        QuantityInput.Render(stock, provider ?? CultureInfo.CurrentCulture);
}
