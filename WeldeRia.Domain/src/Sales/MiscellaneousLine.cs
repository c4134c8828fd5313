using System.Globalization;
using System.Text.RegularExpressions;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// The pure rules of a typed miscellaneous line: what title it carries, the product a shared
/// method must be handed when there is none, and when the form may be confirmed at all.
/// Touches no database.
/// </summary>
public static class MiscellaneousLine
{
    /// <summary>The title an unnamed line is recorded under, and what the handed product is named.</summary>
    public const string DefaultName = "Producto varios";

    /// <summary>The longest a typed title may be.</summary>
    public const int NameMaxLength = 100;

    /// <summary>
    /// What a typed title becomes: surrounding whitespace removed, runs of inner whitespace
    /// collapsed, blank becomes <see cref="DefaultName"/>, longer becomes its first
    /// <see cref="NameMaxLength"/> characters. Total — never throws.
    /// </summary>
    public static string NameFor(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return DefaultName;
        }

        // Tabs and newlines collapse into single spaces too, so a pasted multi-line title becomes
        // one line.
        var collapsed = Regex.Replace(typed.Trim(), @"\s+", " ");

        // The cut counts UTF-16 characters, so a title cut at 100 may end mid-pair for characters
        // outside the basic plane.
        return collapsed.Length <= NameMaxLength ? collapsed : collapsed[..NameMaxLength];
    }

    /// <summary>A whole quantity sells by the unit; a fractional one sells by the measurement it
    /// already is.</summary>
    public static SoldBy SoldByFor(decimal quantity)
        => quantity == decimal.Truncate(quantity) ? SoldBy.Unit : SoldBy.Bulk;

    /// <summary>Empty for a price a sale can take: only a negative price is refused.</summary>
    public static string DescribePriceProblem(decimal? price)
        => price is < 0m ? "El precio no puede ser negativo" : string.Empty;

    /// <summary>
    /// The form's confirm gate: a quantity above zero and no more than 99999, with the decimals a
    /// <see cref="SoldBy.Bulk"/> measurement allows, and a price that is neither negative nor
    /// zero — a free line is refused.
    /// </summary>
    public static bool CanAdd(decimal? quantity, decimal? price)
        => price is > 0m and var unitPrice
           && quantity is > 0m and <= CartQuantity.Maximum and var typed
           && QuantityInput.HasAllowedDecimals(typed, SoldBy.Bulk);

    /// <summary>
    /// The product handed over for a miscellaneous line. The product carries the same title the
    /// screen renders and the sales line is recorded under. It does not track stock, and is a
    /// <see cref="SoldBy.Unit"/> line by default.
    /// </summary>
    public static Product AsProduct(string name, decimal price, SoldBy soldBy = SoldBy.Unit)
        => new()
        {
            Id = 0,
            ProductName = name,
            UnitPrice = price,
            WholesalePrice = 0m,
            WholesaleMinQuantity = null,
            CostPrice = 0m,
            Stock = 0m,
            TracksStock = false,
            SoldBy = soldBy,
            Status = true,
        };

    /// <summary>
    /// The instant reading of the selection under the product picker: the quantity as typed, its
    /// unit price in the main currency, and their rounded product.
    /// </summary>
    public static string Summary(decimal quantity, decimal price, CultureInfo culture, string? mainSymbol = null)
        => QuantityInput.Render(quantity, culture)
           + " × " + ForeignMoney.MainText(mainSymbol, price, culture)
           + " = " + ForeignMoney.MainText(mainSymbol, SalePricing.RoundMoney(quantity * price), culture);
}
