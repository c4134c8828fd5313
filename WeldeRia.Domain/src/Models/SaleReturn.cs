using System.ComponentModel.DataAnnotations.Schema;

namespace WeldeRia.Domain.Models;

/// <summary>
/// One return transaction against a sale.
///
/// <para>
/// <see cref="DebtAmount"/> and <see cref="RefundAmount"/> are kept apart:
/// the debt comes off the customer's account, the refund goes back to the
/// buyer.  Their sum is <see cref="Total"/>.
/// </para>
/// </summary>
public class SaleReturn
{
    /// <summary>
    /// Maximum length of Reason.
    /// </summary>
    public const int ReasonMaxLength = 120;

    public int Id { get; set; }
    public int SaleId { get; set; }
    public DateTime ReturnDateTime { get; set; }
    public int? CashSessionId { get; set; }

    /// <summary>How much of this return goes off what the customer owes.</summary>
    public decimal DebtAmount { get; set; }
    public string? RefundMethod { get; set; }

    /// <summary>
    /// How much is handed back to the buyer.
    /// </summary>
    public decimal RefundAmount { get; set; }

    /// <summary>
    /// The currency handed back when it is a foreign one; null when
    /// <see cref="RefundAmount"/> is already the main-currency figure.
    /// </summary>
    public string? RefundCurrencyCode { get; set; }
    public decimal? RefundExchangeRate { get; set; }
    public decimal? RefundForeignAmount { get; set; }

    /// <summary>
    /// What a foreign-currency refund is worth in main currency. Null together with
    /// <see cref="RefundCurrencyCode"/>.
    /// </summary>
    public decimal? RefundMainCashAmount { get; set; }

    /// <summary>
    /// The refund in main currency: <see cref="RefundAmount"/> when no foreign
    /// currency is involved, otherwise <see cref="RefundMainCashAmount"/> (zero when unset).
    /// </summary>
    [NotMapped]
    public decimal MainRefundAmount =>
        RefundCurrencyCode is null ? RefundAmount : RefundMainCashAmount ?? 0m;
    public string? Reason { get; set; }

    /// <summary>
    /// Whether this return settles the sale.
    /// </summary>
    public bool CompletesSale { get; set; }

    public int? UserId { get; set; }

    /// <summary>Who authorised the return; null when no elevated user was involved.</summary>
    public int? AuthorizedById { get; set; }

    /// <summary>Everything reversed by this return.</summary>
    [NotMapped]
    public decimal Total => DebtAmount + RefundAmount;

    public ICollection<SaleReturnLine> Lines { get; } = new List<SaleReturnLine>();
}
