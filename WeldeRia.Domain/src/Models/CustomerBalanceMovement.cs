/*
 * Records one change to a customer's debt as a ledger row: Amount stays positive, MovementType
 * gives the direction, and BalanceBefore and BalanceAfter hold the balance on either side of the
 * change.
 */
namespace WeldeRia.Domain.Models;

/// <summary>
/// One change to what somebody owes.
/// </summary>
public class CustomerBalanceMovement
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public CustomerBalanceMovementType MovementType { get; set; }

    /// <summary>Always positive; <see cref="MovementType"/> carries the sign.</summary>
    public decimal Amount { get; set; }
    public DateTime MovementDateTime { get; set; }
    public int? CashSessionId { get; set; }

    /// <summary>
    /// These optional payment fields match the ones on a sale payment: method, currency, exchange
    /// rate, foreign amount and change in either currency.
    /// </summary>
    public string? PaymentMethod { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal? ExchangeRate { get; set; }
    public decimal? ForeignAmount { get; set; }
    public decimal? ForeignChange { get; set; }
    public decimal? MainChange { get; set; }
    public string? ChangeCurrencyCode { get; set; }
    public decimal? ChangeExchangeRate { get; set; }
    public decimal CashRounding { get; set; }
    public int? SaleId { get; set; }
    public decimal BalanceBefore { get; set; }
    public decimal BalanceAfter { get; set; }
    public int? UserId { get; set; }
    public int? AuthorizedById { get; set; }
    /// <summary>
    /// Kept apart from the Customer navigation, as on Sale, because customers can be renamed.
    /// </summary>
    public required string CustomerNameSnapshot { get; set; }
}
