namespace WeldeRia.Domain.Models;

public class Sale
{
    public int Id { get; set; }
    /// <summary>
    /// The document number shown to people, distinct from Id.
    /// </summary>
    public int Number { get; set; }
    /// <summary>
    /// Also recorded per payment in Payments, where a sale can carry more than one method.
    /// </summary>
    public required string PaymentMethod { get; set; }
    public DateTime SaleDateTime { get; set; }

    /// <summary>Set only when the sale was put on a customer's account.</summary>
    public int? CustomerId { get; set; }
    public int? CashSessionId { get; set; }

    /// <summary>Currency off the total; main currency.</summary>
    public decimal DiscountAmount { get; set; }

    /// <summary>How much the total was adjusted by cash rounding at payment.</summary>
    public decimal CashRounding { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public string? DiscountName { get; set; }
    public int? UserId { get; set; }

    /// <summary>Who authorised the discount; null when no elevated user was involved.</summary>
    public int? DiscountAuthorizedById { get; set; }

    /// <summary>Frozen because customers can be renamed after a sale.</summary>
    public string? CustomerNameSnapshot { get; set; }
    /// <summary>
    /// The lines sold.
    /// </summary>
    public ICollection<SaleDetail> SaleDetails { get; } = new List<SaleDetail>();
    /// <summary>
    /// Together these payments cover the sale total.
    /// </summary>
    public ICollection<SalePayment> Payments { get; } = new List<SalePayment>();
}
