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
}
