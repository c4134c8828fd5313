namespace WeldeRia.WPF.Services;

/// <summary>
/// One sale row as exported by the sales record exports.
/// </summary>
public class SalesRecordExportData
{
    /// <summary>
    /// Identifies the sale in the export.
    /// </summary>
    public int SaleNumber { get; set; }
    /// <summary>
    /// Already in local time; the export does no further conversion.
    /// </summary>
    public DateTime SaleDateTimeLocal { get; set; }

    /// <summary>
    /// Required as text, so the export shows the method name as given.
    /// </summary>
    public required string PaymentMethod { get; set; }

    public required string CustomerName { get; set; }
    public decimal TotalSaleAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Kept apart from the discount, so totals can be reconciled from the exported columns.
    /// </summary>
    public decimal CashRounding { get; set; }

    /// <summary>Empty unless set.</summary>
    public string Reference { get; set; } = string.Empty;

    /// <summary>
    /// May be null when no user is linked to the sale.
    /// </summary>
    public string? UserName { get; set; }

    /// <summary>Empty unless set.</summary>
    public string ReturnLabel { get; set; } = string.Empty;
}
