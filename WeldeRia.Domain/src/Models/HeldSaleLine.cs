using WeldeRia.Domain.Pricing;

namespace WeldeRia.Domain.Models;

/// <summary>One line of a <see cref="HeldSale"/>.</summary>
public class HeldSaleLine
{
    public int Id { get; set; }
    public int HeldSaleId { get; set; }
    /// <summary>
    /// Keeps the lines in the order the cashier entered them.
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    /// Null for a line not tied to a product; ProductName still carries the text.
    /// </summary>
    public int? ProductId { get; set; }

    public required string ProductName { get; set; }

    /// <summary>Main-currency amount, same as every other money column here.</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// The unit price as changed at the till, stored so recall restores it.
    /// </summary>
    public decimal? ChangedUnitPrice { get; set; }

    /// <summary>Who authorised the price change; trail only.</summary>
    public int? PriceChangeAuthorizedById { get; set; }
    public decimal Quantity { get; set; }

    /// <summary>Currency typed in Amount mode; stored so recall restores it.</summary>
    public decimal? AmountAsked { get; set; }
    /// <summary>
    /// Null when the line has no discount of its own.
    /// </summary>
    public LineDiscountKind? DiscountKind { get; set; }

    public decimal? DiscountValue { get; set; }

    /// <summary>Frozen so the receipt keeps the wording the cashier chose.</summary>
    public string? DiscountName { get; set; }
}
