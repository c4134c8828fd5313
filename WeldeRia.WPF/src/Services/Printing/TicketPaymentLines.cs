using System.Globalization;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>A printed line with its amount pushed to the far edge of the ticket.</summary>
public readonly record struct TicketPaymentLine(string Label, string Amount);

/// <summary>
/// The answer to "what did they pay with", as a ticket prints it. One rule for the roll and
/// the sheet.
/// </summary>
public static class TicketPaymentLines
{
    public static IReadOnlyList<TicketPaymentLine> For(SaleTicketExportData ticket) =>
        For(ticket, ticket.CurrencySymbol);

    /// <param name="paperSymbol">
    /// What to call the main currency on this paper.
    /// </param>
    public static IReadOnlyList<TicketPaymentLine> For(SaleTicketExportData ticket, string paperSymbol) =>
        PaymentTicketText.Lines(ticket.Payments, ticket.PaymentMethod, ticket.Total, paperSymbol, CultureInfo.CurrentCulture)
            .Select(l => new TicketPaymentLine(l.Label, l.Amount)).ToList();
}
