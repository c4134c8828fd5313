namespace WeldeRia.WPF.Services;

/// <summary>One movement for the kardex export.</summary>
public class ProductKardexExportData
{
    /// <summary>The local wall-clock instant the movement was recorded.</summary>
    public DateTime MovementDateTimeLocal { get; set; }
    public required string MovementTypeLabel { get; set; }
    public required string ProductNameSnapshot { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Both the stock before and the stock after the movement are carried, so each row can be read
    /// without summing earlier ones.
    /// </summary>
    public decimal StockSnapshot { get; set; }
    public decimal StockAfterMovement { get; set; }
    public string? Reason { get; set; }
}
