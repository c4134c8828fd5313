using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Everything a credit-note ticket needs: who was returned, on which sale, and the line
/// items with their quantity and amount.
/// </summary>
public class SaleReturnTicketData
{
    /// <summary>The person who registered the return; may be empty on older records.</summary>
    public string? CashierName { get; set; }

    /// <summary>
    /// The number of the original sale the return belongs to.
    /// </summary>
    public int SaleNumber { get; set; }
    public DateTime SaleDateTime { get; set; }
    public DateTime ReturnDateTime { get; set; }
    /// <summary>
    /// Required, so an object initializer that omits it does not compile.
    /// </summary>
    public required string CustomerName { get; set; }
    public string? CustomerAddress { get; set; }
    public string? CustomerPhone { get; set; }
    /// <summary>
    /// The Rounding total sums the Amount of every line, so this list must be complete for the
    /// ticket to balance.
    /// </summary>
    public required IReadOnlyList<SaleReturnTicketLine> Lines { get; set; }

    /// <summary>Total reduced from the customer's account (credit part of the return).</summary>
    public decimal DebtAmount { get; set; }

    /// <summary>Total refunded back to the customer (cash/card/QR/etc. part of the return).</summary>
    public decimal RefundAmount { get; set; }

    /// <summary>PaymentMethod enum value name ("Efectivo", "Tarjeta", ...).</summary>
    public string? RefundMethod { get; set; }

    /// <summary>ISO code of the foreign currency the refund left the terminal in, when the refund method is "Divisa"; null for every other method.</summary>
    public string? RefundCurrencyCode { get; set; }

    /// <summary>Exchange rate applied to the foreign refund (foreign per 1 main); null outside "Divisa" refunds.</summary>
    public decimal? RefundExchangeRate { get; set; }

    /// <summary>Amount handed in the foreign currency (foreign units); null outside "Divisa" refunds.</summary>
    public decimal? RefundForeignAmount { get; set; }

    /// <summary>Main cash handed beside the foreign notes when a foreign refund is split; null otherwise.</summary>
    public decimal? RefundMainCashAmount { get; set; }

    /// <summary>Combined total of both parts.</summary>
    public decimal Total => DebtAmount + RefundAmount;

    /// <summary>Rounding remainder (transaction total minus line amounts).</summary>
    public decimal Rounding => Total - Lines.Sum(line => line.Amount);

    /// <summary>The operator's stated reason; null when not recorded.</summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Store header shown on the ticket.
    /// </summary>
    public required string BusinessName { get; set; }

    /// <summary>The ticket's second header line. Empty, never null.</summary>
    public string BusinessAddress { get; set; } = string.Empty;

    /// <summary>The ticket's third header line. Empty, never null.</summary>
    public string BusinessPhone { get; set; } = string.Empty;

    /// <summary>
    /// Printed before the main-currency amounts; the foreign refund uses RefundCurrencyCode
    /// instead.
    /// </summary>
    public required string CurrencySymbol { get; set; }
    public string? LogoPath { get; set; }
    /// <summary>
    /// Required: the layout depends on the paper profile.
    /// </summary>
    public required TicketPaperProfile Profile { get; set; }
}

/// <param name="Quantity">
/// How much the return hands back.
/// </param>
public sealed record SaleReturnTicketLine(string ProductName, decimal Quantity, decimal Amount)
{
    /// <summary>"Cant.: 2,5" — the ticket's quantity line.</summary>
    public string QuantityText =>
        $"Cant.: {QuantityInput.Render(Quantity, System.Globalization.CultureInfo.CurrentCulture)}";
}
