using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Carries one sale as the printed ticket shows it; the totals below are computed from Lines on
/// each read, so replacing Lines changes them too.
/// </summary>
public class SaleTicketExportData
{
    public required string CustomerName { get; set; }
    public required string BusinessName { get; set; }
    public required string CurrencySymbol { get; set; }
    public required IEnumerable<SaleTicketLineData> Lines { get; set; }
    public int SaleNumber { get; set; }
    public DateTime SaleDateTime { get; set; }
    public required string PaymentMethod { get; set; }
    public IReadOnlyList<SalePaymentPart> Payments { get; set; } = Array.Empty<SalePaymentPart>();
    public decimal Total { get; set; }

    /// <summary>
    /// Discount on the sale as a whole. Zero when the sale applied none.
    /// </summary>
    public decimal SaleDiscount { get; set; }

    /// <summary>
    /// Label for <see cref="SaleDiscount"/>. Empty when there is none.
    /// </summary>
    public string SaleDiscountLabel { get; set; } = string.Empty;

    /// <summary>
    /// Adjustment from rounding a cash payment. Zero when no rounding applied.
    /// </summary>
    public decimal CashRounding { get; set; }

    /// <summary>
    /// Sum of what each line charges after its own discount, before the sale discount. With no
    /// lines it is zero.
    /// </summary>
    public decimal Subtotal => Lines.Sum(line => line.Amount);

    /// <summary>
    /// Line discounts plus the sale discount; for example lines discounted 2 and 3 with a sale
    /// discount of 5 give 10.
    /// </summary>
    public decimal Savings => Lines.Sum(line => line.Discount) + SaleDiscount;

    /// <summary>The label for the sale discount, built through the <see cref="Discounts"/> helper.</summary>
    public static string LabelSaleDiscount(Sale sale) =>
        sale.DiscountAmount <= 0m ? string.Empty : Discounts.SaleLabel(sale.DiscountPercentage, sale.DiscountName);
    public required TicketPaperProfile Profile { get; set; }
    
    /// <summary>
    /// Ruta al logo del negocio. Puede ser null si no hay logo configurado.
    /// </summary>
    public string? LogoPath { get; set; }
    
    public string BusinessAddress { get; set; } = string.Empty;
    public string BusinessPhone { get; set; } = string.Empty;
    
    public string? CustomerAddress { get; set; }
    public string? CustomerPhone { get; set; }
    
    public string? CashierName { get; set; }

    /// <summary>
    /// Account standing of the customer behind this sale. Null when the sale has none.
    /// </summary>
    public SaleTicketBalance? CustomerBalance { get; init; }
}

/// <summary>
/// One ticket line. SubTotal and Discount are stored; Amount, UnitPrice and the labels are derived
/// from them.
/// </summary>
public class SaleTicketLineData
{
    public required string ProductName { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }

    /// <summary>
    /// Amount before this line's own discount. <see cref="Amount"/> is what the customer pays.
    /// </summary>
    public decimal SubTotal { get; set; }

    /// <summary>
    /// Discount taken off this line. Zero means full price.
    /// </summary>
    public decimal Discount { get; set; }

    /// <summary>
    /// Percentage behind <see cref="Discount"/>. Null when that discount was a flat amount or
    /// there is none. <see cref="DiscountLabel"/> uses it.
    /// </summary>
    public decimal? DiscountPercentage { get; set; }

    /// <summary>
    /// Name of the line's discount, if any.
    /// </summary>
    public string? DiscountName { get; set; }

    public bool IsBulk { get; set; }
    public bool HasDiscount => Discount > 0m;

    /// <summary>
    /// What this line charges, in full. <see cref="SubTotal"/> less <see cref="Discount"/>, which
    /// only differ when one was applied.
    /// </summary>
    public decimal Amount => SubTotal - Discount;

    // What the customer pays per unit once the discount is taken off.
    public decimal UnitPrice
    {
        get
        {
            // Without a discount the list price is already what each unit costs.
            if (!HasDiscount) return Price;
            if (DiscountPercentage is { } percent)
                return Discounts.DiscountedUnitPrice(Price, new LineDiscount(LineDiscountKind.Percentage, percent, null));
            // A flat discount has no rate for the unit price, but Amount still is per line.
            return Quantity > 0m ? SalePricing.RoundMoney(Amount / Quantity) : Price;
        }
    }

    /// <summary>
    /// Label naming the line's discount. Empty when the line sold at full price.
    /// </summary>
    public string DiscountLabel => HasDiscount ? Discounts.LineLabel(DiscountPercentage, DiscountName, IsBulk) : string.Empty;

    /// <summary>
    /// Reads a sold line as the ticket shows it: the line total without its share of cash
    /// rounding and with its shares of the sale discount and of its own discount added back.
    /// </summary>
    public static SaleTicketLineData From(SaleDetail detail, bool isBulk)
    {
        // Adding the sale-discount share and line discount back and removing the rounding share
        // gives the pre-discount line amount; for example a LineTotal of 90 with a share of 5,
        // line discount 5 and rounding 0 gives 100.
        var line = new SaleTicketLineData
        {
            ProductName = detail.ProductName,
            Quantity = detail.Quantity,
            Price = detail.Price,
            SubTotal = detail.LineTotal - detail.CashRoundingShare + detail.SaleDiscountShare + detail.LineDiscount,
            Discount = detail.LineDiscount,
            DiscountPercentage = detail.LineDiscount > 0m ? detail.DiscountPercentage : null,
            DiscountName = detail.LineDiscount > 0m ? detail.DiscountName : null,
            IsBulk = isBulk || detail.Quantity != decimal.Truncate(detail.Quantity)
        };
        // Percentage and name stay null unless a line discount exists, so DiscountLabel never
        // names a discount that was not applied.
        return line;
    }
}
