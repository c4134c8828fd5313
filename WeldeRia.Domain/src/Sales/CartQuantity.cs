using System.Globalization;
using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Sales;

/// <summary>Reglas puras de la cantidad de una línea del carrito (mínimo, máximo, enteros).</summary>
/// <remarks>
/// <see cref="DescribeProblem"/> es la respuesta accionable: que el cobro diga
/// "La cantidad mínima es 1" y no un genérico "Revisá las cantidades".
/// </remarks>
public static class CartQuantity
{
    /// <summary>
    /// Unit lines start at this; bulk lines only need to be above zero, so the minimum never
    /// applies to them.
    /// </summary>
    public const int Minimum = 1;
    public const decimal Maximum = 99999m;

    /// <summary>
    /// Por qué no se puede cobrar esta cantidad, o vacío si sí.
    /// </summary>
    /// <remarks>
    /// <see cref="IsChargeable"/> ya decía si el cobro se habilita; esto dice <em>por qué</em> no.
    /// El orden (máximo antes que stock) es el de la guarda contra la sobreventa.
    /// </remarks>
    public static string DescribeProblem(decimal? quantity, decimal stock,
        SoldBy soldBy = SoldBy.Unit, IFormatProvider? provider = null,
        StockRule rule = StockRule.Enforced)
    {
        // No quantity typed yet yields no message, though IsChargeable still returns false for it.
        if (quantity is null)
            return string.Empty;
        if (soldBy == SoldBy.Bulk && quantity.Value <= 0m)
            return "La cantidad debe ser mayor que 0";

        // Unidad exige el mínimo y enteros.
        if (soldBy == SoldBy.Unit && quantity.Value < Minimum)
            return $"La cantidad mínima es {Minimum}";
        // Checked before the maximum, so 100000.5 units reports the whole-number rule first.
        if (!QuantityInput.HasAllowedDecimals(quantity.Value, soldBy))
            return "La cantidad debe ser un número entero";

        // Only the maximum and stock messages format numbers, so the culture is resolved here and
        // not earlier.
        provider ??= CultureInfo.CurrentCulture;
        if (quantity.Value > Maximum)
            return "La cantidad máxima es " + Maximum.ToString("N0", provider);

        // With stock not enforced, any quantity up to the maximum passes, even above stock.
        if (rule != StockRule.Enforced || quantity.Value <= stock)
            return string.Empty;
        // Nunca "0 disponible": eso es mentira chica y molesta.
        return stock <= 0m ? "Sin stock disponible" : "Supera el stock disponible: " + QuantityInput.Render(stock, provider);
    }

    /// <summary>
    /// Must mirror DescribeProblem: true exactly when it would return an empty string.
    /// </summary>
    public static bool IsChargeable(decimal? quantity, decimal stock,
        SoldBy soldBy = SoldBy.Unit,
        StockRule rule = StockRule.Enforced)
        => quantity is not null
           && (soldBy == SoldBy.Bulk ? quantity.Value > 0m : quantity.Value >= Minimum)
           && QuantityInput.HasAllowedDecimals(quantity.Value, soldBy)
           && quantity.Value <= Maximum
           && (rule != StockRule.Enforced || quantity.Value <= stock);

    /// <summary>
    /// A null quantity compares false, so an empty line never exceeds stock.
    /// </summary>
    public static bool ExceedsStock(decimal? quantity, decimal stock)
        => quantity > stock;

    public static bool CanDecrease(decimal? quantity)
        => quantity is null || quantity.Value > Minimum;

    /// <summary>
    /// With stock 5 and quantity 4, 4 + 1 &lt;= 5 allows one more; at 5 it stops.
    /// </summary>
    public static bool CanIncrease(decimal? quantity, decimal stock, StockRule rule = StockRule.Enforced)
        => quantity is null
           || quantity.Value + Minimum
               <= (rule == StockRule.Enforced ? Math.Min(stock, Maximum) : Maximum);
}
