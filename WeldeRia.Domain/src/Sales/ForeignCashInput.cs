using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// Foreign cash handed over for a ticket, entered the way the person has it:
/// the amount in that currency.
/// </summary>
public readonly record struct ForeignCashInput(ForeignCurrency Currency, decimal Received);
