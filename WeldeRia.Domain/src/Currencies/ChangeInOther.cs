/*
 * Requests change paid in a foreign currency, optionally with a set amount.
 */
namespace WeldeRia.Domain.Currencies;

public readonly record struct ChangeInOther(
    ForeignCurrency Currency,
    decimal? Amount = null,
    bool WithCents = false,
    bool All = false);
