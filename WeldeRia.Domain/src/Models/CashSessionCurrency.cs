namespace WeldeRia.Domain.Models;

/// <summary>
/// What a shift holds of one foreign currency.
/// </summary>
public class CashSessionCurrency
{
    /// <summary>
    /// Kept apart from CashSession's own amounts, which hold the main currency; one row per
    /// currency per shift.
    /// </summary>
    public int Id { get; set; }
    public int CashSessionId { get; set; }
    public required string CurrencyCode { get; set; }
    public decimal OpeningAmount { get; set; }

    public decimal? CountedAmount { get; set; }
    public decimal? ExpectedAmount { get; set; }
    public decimal? DifferenceAmount { get; set; }
    public decimal? ClosingExchangeRate { get; set; }
}
