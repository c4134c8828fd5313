using System.Linq;
using System.Runtime.InteropServices;
using WeldeRia.Domain.Pricing;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// El paso al que la caja redondea el monto a cobrar en efectivo.
/// </summary>
/// <remarks>
/// Se acuerda por negocio. El monto que se redondea es el final en moneda principal.
/// </remarks>
/// <param name="Step">Paso en moneda principal; <c>0</c> es desactivado.</param>
/// <param name="Direction">A qué lado se redondea.</param>
public readonly record struct CashRounding(decimal Step, CashRoundingDirection Direction)
{
    /// Pasos que ofrece la configuración.
    public static IReadOnlyList<decimal> Steps { get; } =
        [0.05m, 0.10m, 0.50m, 1m, 5m, 10m, 50m, 100m];

    public static bool IsValidStep(decimal step) => Steps.Contains(step);

    /// <summary>
    /// El monto tras redondear; el mismo si el redondeo es desactivado o el monto no es positivo.
    /// </summary>
    /// <remarks>
    /// Monto positivo SIEMPRE: si el redondeo daría 0, el monto se queda.
    /// </remarks>
    public decimal Due(decimal amount)
    {
        // Zero or negative amounts pass through untouched, so refunds and disabled rounding never
        // change.
        if (amount <= 0m || Step <= 0m)
            return amount;
        decimal rounded = Round(amount);
        // With step 10 Down, 4 would floor to 0; the original 4 is kept instead.
        return rounded > 0m ? rounded : amount;
    }

    /// <summary>
    /// El vuelto a entregar: nunca negativo, y redondeado al paso.
    /// </summary>
    /// <remarks>
    /// Por debajo del paso, el vuelto puede salir en cero.
    /// </remarks>
    public decimal Change(decimal change)
        => change <= 0m || Step <= 0m ? Math.Max(0m, change) : Round(change);

    /// <remarks>Al más cercano, el empate redondea hacia abajo.</remarks>
    private decimal Round(decimal amount)
    {
        // Rounding works in whole steps: 73.4 with step 0.50 is 146.8 steps.
        decimal units = amount / Step;
        decimal floor = Math.Floor(units);
        // Nearest uses a strict greater-than, so exactly half a step rounds down: 7.5 steps with
        // step 1 gives 7.
        return (Direction switch
        {
            CashRoundingDirection.Down => floor,
            CashRoundingDirection.Up => Math.Ceiling(units),
            _ => units - floor > 0.5m ? Math.Ceiling(units) : floor
        }) * Step;
    }

    /// <summary>
    /// Enunciado de ejemplo para la configuración: un monto de ejemplo y el paso.
    /// </summary>
    /// <remarks>
    /// El sector necesita ver qué va a cobrar antes de confirmar.
    /// </remarks>
    public static string Example(decimal step, CashRoundingDirection direction,
        string mainSymbol, IFormatProvider provider)
    {
        // 73.4 steps always leaves a fraction of 0.4, so Down and Nearest show a drop and Up a
        // rise, e.g. step 1 gives 73.40 to 73.
        decimal subtotal = 73.4m * step;
        decimal due = new CashRounding(step, direction).Due(subtotal);
        string format = step >= 1m ? "N0" : "N2";
        string Money(decimal value)
        {
            // A figure with cents shows them, whatever the step's format.
            var amount = value.ToString(value % 1m == 0m ? format : "N2", provider);
            return string.IsNullOrEmpty(mainSymbol) ? amount : $"{mainSymbol} {amount}";
        }
        return $"Ejemplo: {Money(subtotal)} pasa a {Money(due)}.";
    }

    /// <summary>Rótulo legible de la dirección.</summary>
    public static string DirectionLabel(CashRoundingDirection direction) => direction switch
    {
        CashRoundingDirection.Down => "Hacia abajo",
        CashRoundingDirection.Up => "Hacia arriba",
        _ => "Al más cercano"
    };

    /// <summary>
    /// El paso en su grafía: sin decimales desde 1, con dos por debajo.
    /// </summary>
    public static string StepLabel(decimal step, IFormatProvider provider)
        => step.ToString(step >= 1m ? "N0" : "N2", provider);

    /// <summary>
    /// El ajuste con signo y, si se da, el símbolo de la moneda principal.
    /// </summary>
    public static string Signed(decimal rounding, IFormatProvider provider, string? mainSymbol = null)
    {
        // The sign is written separately so the magnitude formats with two decimals regardless of
        // culture sign rules.
        string amount = Math.Abs(rounding).ToString("N2", provider);
        return (rounding < 0m ? "−" : "+") +
               (string.IsNullOrEmpty(mainSymbol) ? amount : $"{mainSymbol} {amount}");
    }

    /// <remarks>
    /// El total se mueve y cada línea paga lo que le toca por su monto.
    /// </remarks>
    public static IReadOnlyList<decimal> Spread(decimal rounding, IReadOnlyList<decimal> lineTotals)
    {
        ArgumentNullException.ThrowIfNull(lineTotals);
        // The result always has one entry per line, all zero when nothing is spread.
        if (rounding == 0m || lineTotals.Count == 0)
            return new decimal[lineTotals.Count];

        if (rounding > 0m)
        {
            // Se reparte como máximo lo cobrado, sin contar líneas negativas.
            decimal orderTotal = lineTotals.Sum(total => Math.Max(0m, total));
            // A positive rounding larger than the positive line totals can only be allocated up to
            // their sum.
            decimal toSpread = Math.Min(rounding, orderTotal);
            decimal[] shares = Discounts.Allocate(toSpread, lineTotals).ToArray();
            decimal remainder = rounding - toSpread;
            if (remainder > 0m)
            {
                // Lo que sobra lo paga la línea más cargada.
                int largest = Enumerable.Range(0, lineTotals.Count).OrderByDescending(i => lineTotals[i]).First();
                shares[largest] += remainder;
            }
            return shares;
        }
        // A negative rounding is allocated as a positive amount, then each share is negated back.
        return [.. Discounts.Allocate(-rounding, lineTotals).Select(share => -share)];
    }

}
