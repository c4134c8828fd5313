/*
 * Holds one sale return as an immutable export row, with its lines, debt and refund amounts and
 * optional foreign-currency refund details.
 */
using Microsoft.EntityFrameworkCore;

namespace WeldeRia.EntityFramework.Queries.Returns;

// ---------------------------------------------------------------
// Domein
// ---------------------------------------------------------------
public sealed record SaleReturnExportRow(
    DateTime ReturnDateTimeUtc,
    int SaleNumber,
    int? CustomerId,
    string? CustomerName,
    bool IsAnnulment,
    IReadOnlyList<SaleReturnExportLine> Lines,
    decimal DebtAmount,
    string? RefundMethod,
    decimal RefundAmount,
    string? Reason,
    string? RefundCurrencyCode = null,
    decimal? RefundExchangeRate = null,
    decimal? RefundForeignAmount = null,
    decimal? RefundMainCashAmount = null)   // hoeveel CASH in hoofdvaluta uit de kassa ging
{
    /// <summary>
    /// Adds only the debt and refund amounts and ignores the optional currency fields, so a debt of
    /// 20 and a refund of 30 give 50.
    /// </summary>
    public decimal Total => DebtAmount + RefundAmount;
}
