/*
 * Holds one sale return's details and lines, with optional user, authorization and
 * foreign-currency refund fields that default to null.
 */
namespace WeldeRia.EntityFramework.Queries.Returns;

using System.Collections.Generic;

public sealed record SaleReturnView(
    int Id,
    System.DateTime ReturnDateTimeUtc,
    decimal DebtAmount,
    string? RefundMethod,
    decimal RefundAmount,
    string? Reason,
    bool CompletesSale,
    IReadOnlyList<SaleReturnLineView> Lines,
    int? UserId = null,
    int? AuthorizedById = null,
    string? RefundCurrencyCode = null,
    decimal? RefundExchangeRate = null,
    decimal? RefundForeignAmount = null,
    decimal? RefundMainCashAmount = null)
{
    /// <summary>
    /// Example: DebtAmount 30 plus RefundAmount 20 gives 50; RefundForeignAmount and
    /// RefundMainCashAmount are not added.
    /// </summary>
    public decimal Total => DebtAmount + RefundAmount;
}
