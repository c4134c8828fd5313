namespace WeldeRia.Domain.Models;

public class SalePayment
{
    /// <summary>
    /// Belongs to one Sale through SaleId.
    /// </summary>
    public int Id { get; set; }
    public int SaleId { get; set; }
    public required string PaymentMethod { get; set; }

    /// <summary>
    /// Main-currency amount of the sale this payment was applied to.
    /// A sale can be paid with more than one payment.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>Cash received from the customer, when recorded.</summary>
    public decimal? AmountReceived { get; set; }
    public string? Reference { get; set; }
    /// <summary>
    /// Null for a main-currency payment; otherwise ForeignAmount is in this currency at
    /// ExchangeRate.
    /// </summary>
    public string? CurrencyCode { get; set; }
    public decimal? ExchangeRate { get; set; }
    public decimal? ForeignAmount { get; set; }
    public decimal? ForeignChange { get; set; }
    public decimal? MainChange { get; set; }
    public string? ChangeCurrencyCode { get; set; }
    public decimal? ChangeExchangeRate { get; set; }
}
