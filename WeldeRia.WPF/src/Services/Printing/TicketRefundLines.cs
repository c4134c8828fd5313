using System.Globalization;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// The lines a return ticket prints for what was refunded.
/// </summary>
public static partial class TicketRefundLines
{
    /// <summary>"Rebaja de su deuda:".</summary>
    public const string DebtLabel = "Rebaja de su deuda:";

    /// <summary>
    /// Defaults the paper symbol to the ticket's own currency symbol.
    /// </summary>
    public static IReadOnlyList<TicketPaymentLine> For(SaleReturnTicketData ticket) =>
        For(ticket, ticket.CurrencySymbol);

    /// <summary>
    /// The refund line — in foreign-currency form when the currency code, rate and foreign amount
    /// are all present, else in the main currency, with "Efectivo" for a missing method; a split
    /// refund's foreign line carries what the notes settled and a second line the main cash — and,
    /// when part of the return lowered the customer's debt, the <see cref="DebtLabel"/> line.
    /// </summary>
    /// <param name="paperSymbol">
    /// What to call the main currency on this paper.
    /// </param>
    public static IReadOnlyList<TicketPaymentLine> For(SaleReturnTicketData ticket, string paperSymbol)
    {
        var provider = CultureInfo.CurrentCulture;
        var lines = new List<TicketPaymentLine>();
        var method = ticket.RefundMethod ?? "Efectivo";
        if (ticket.RefundAmount > 0)
        {
            if (ticket.RefundCurrencyCode is { } code
                && ticket.RefundExchangeRate is { } rate
                && ticket.RefundForeignAmount is { } foreign)
            {
                var (label, amount) = SaleReturns.ForeignTicketLine(
                    method, ticket.RefundAmount - (ticket.RefundMainCashAmount ?? 0m), code, foreign, rate, paperSymbol, provider);
                lines.Add(new TicketPaymentLine(label, amount));
                if (ticket.RefundMainCashAmount is { } mainCash)
                {
                    lines.Add(new TicketPaymentLine(method + ":", ForeignMoney.MainText(paperSymbol, mainCash, provider)));
                }
            }
            else
            {
                lines.Add(new TicketPaymentLine(method + ":", ForeignMoney.MainText(paperSymbol, ticket.RefundAmount, provider)));
            }
        }

        if (ticket.DebtAmount > 0)
        {
            lines.Add(new TicketPaymentLine(DebtLabel, ForeignMoney.MainText(paperSymbol, ticket.DebtAmount, provider)));
        }

        return lines;
    }
}
