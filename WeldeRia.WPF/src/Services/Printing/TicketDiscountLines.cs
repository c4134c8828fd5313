using System.Globalization;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Pricing;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>One line under the item list of a printed ticket — "Descuento 50%  -C$ 12.00".</summary>
public readonly record struct TicketDiscountLine(string Label, string Amount);

/// <summary>
/// The pieces of a sale that lowered the price, as printed on a ticket.
/// </summary>
public static class TicketDiscountLines
{
    /// <summary>
    /// The "Antes ..." note for a discounted item, with the discount's name and percentage when it has one;
    /// null for an item without a discount.
    /// </summary>
    public static string? NoteFor(SaleTicketLineData line, string currencySymbol)
    {
        if (!line.HasDiscount)
        {
            return null;
        }

        var culture = CultureInfo.CurrentCulture;
        var before = "Antes " + Discounts.EachPrice(line.Price, line.IsBulk, culture, currencySymbol);

        // A discount with no percentage prints just the earlier price.
        if (line.DiscountPercentage is not { } percentage)
        {
            return before;
        }

        // A blank name falls back to the generic "desc." label.
        var label = string.IsNullOrWhiteSpace(line.DiscountName) ? "desc." : line.DiscountName.Trim();
        return $"{before}, {label} {Discounts.RenderPercentage(percentage, culture)}";
    }

    /// <summary>
    /// The adjustment block from the subtotal down to the total — sale discount, then cash rounding.
    /// Empty when the sale has neither.
    /// </summary>
    public static IReadOnlyList<TicketDiscountLine> BeforeTotal(
        SaleTicketExportData ticket, string? paperSymbol = null)
    {
        // A negative sale discount is treated like none; any nonzero rounding, up or down, still
        // shows the block.
        if (ticket.SaleDiscount <= 0m && ticket.CashRounding == 0m)
        {
            return Array.Empty<TicketDiscountLine>();
        }

        var symbol = paperSymbol ?? ticket.CurrencySymbol;
        var lines = new List<TicketDiscountLine>
        {
            new("Subtotal:", Money(ticket.Subtotal, symbol)),
        };

        if (ticket.SaleDiscount > 0m)
        {
            // Negated so the discount prints with a leading minus.
            lines.Add(new($"{ticket.SaleDiscountLabel}:", Money(-ticket.SaleDiscount, symbol)));
        }

        if (ticket.CashRounding != 0m)
        {
            // A rounding down is negative and is printed with its sign.
            lines.Add(new("Redondeo:", Money(ticket.CashRounding, symbol)));
        }

        return lines;
    }

    /// <summary>
    /// The total saved when any item on the sale was discounted, else null.
    /// </summary>
    public static TicketDiscountLine? Savings(SaleTicketExportData ticket, string? paperSymbol = null)
    {
        // Shown only when some line carried its own discount; a sale-wide discount alone does not
        // trigger it.
        return ticket.Lines.Any(line => line.HasDiscount)
            ? new TicketDiscountLine("Descontado en total:", Money(ticket.Savings, paperSymbol ?? ticket.CurrencySymbol))
            : null;
    }

    /// <summary>
    /// The sign is added here and the absolute value formatted, so the symbol follows the minus, as
    /// in "-C$ 12.00".
    /// </summary>
    private static string Money(decimal amount, string symbol) =>
        (amount < 0m ? "-" : "") +
        ForeignMoney.MainText(symbol, Math.Abs(amount), CultureInfo.CurrentCulture);
}
