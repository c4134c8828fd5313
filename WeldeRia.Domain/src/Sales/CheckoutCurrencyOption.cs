using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// Una opción de moneda para el cobro, ya decidida: moneda nacional o una extranjera activa.
/// </summary>
/// <remarks>
/// Puro Dominio: <see cref="Label"/> y si <see cref="Currency"/> es nulo (moneda principal) son
/// lo único que la UI necesita.
/// </remarks>
public sealed record CheckoutCurrencyOption(string Label, ForeignCurrency? Currency);
