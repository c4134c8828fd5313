using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// Cuánto pidió el cajero en una moneda extranjera del método Efectivo de este cobro.
/// </summary>
public readonly record struct CheckoutCurrencyChip(ForeignCurrency Currency, decimal Asked)
{
    /// <summary>
    /// Shortcut so callers can key chips by currency code.
    /// </summary>
    public string Code => Currency.Code;
}
