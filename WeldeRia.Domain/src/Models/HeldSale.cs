using WeldeRia.Domain.Pricing;

namespace WeldeRia.Domain.Models;

/// <summary>
/// A sale a cashier has put on hold.
///
/// The head row carries the sale-level discount and the customer, and <see cref="Lines"/>
/// carry the rest.
/// </summary>
public class HeldSale
{
    /// <summary>
    /// Maximum length of <see cref="Name"/>.
    /// </summary>
    public const int NameMaxLength = 100;

    /// <summary>
    /// Position orders the holds on screen; Name is limited to NameMaxLength.
    /// </summary>
    public int Id { get; set; }

    public required string Name { get; set; }

    public int Position { get; set; }

    public DateTime HeldAtUtc { get; set; }

    /// <summary>
    /// Whether this hold is currently recalled onto the till.
    /// </summary>
    public bool IsOnScreen { get; set; }

    /// <summary>
    /// Null when no customer was attached at the time of holding.
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// The customer's name as it was when the sale was held.
    /// </summary>
    public string? CustomerNameSnapshot { get; set; }

    /// <summary>
    /// Null when the held sale has no sale-level discount; the value and name are then unused.
    /// </summary>
    public SaleDiscountKind? SaleDiscountKind { get; set; }

    /// <summary>Percent or currency, depending on <see cref="SaleDiscountKind"/>.</summary>
    public decimal? SaleDiscountValue { get; set; }

    /// <summary>Frozen so the receipt keeps the wording the cashier chose, even after the list changes.</summary>
    public string? SaleDiscountName { get; set; }

    /// <summary>Who authorised the discount; trail only.</summary>
    public int? DiscountAuthorizedById { get; set; }

    /// <summary>
    /// What the cashier saw when the sale was held, stored rather than recomputed.
    /// </summary>
    public decimal Subtotal { get; set; }

    /// <summary>
    /// Stored like Subtotal, so recall shows what was held even if prices have changed since.
    /// </summary>
    public decimal Total { get; set; }

    public ICollection<HeldSaleLine> Lines { get; } = new List<HeldSaleLine>();
}
