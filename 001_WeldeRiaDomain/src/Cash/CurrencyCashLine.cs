namespace WeldeRia.Domain.Cash;

/// <summary>
/// Each line uses one currency. Its amounts must never be mixed with another currency's line.
/// </summary>
public sealed record CurrencyCashLine(string CurrencyCode, CashSessionInput Input)
{
    public decimal ExpectedAmount => CashSessionTotals.ResolveExpectedAmount(Input);
}

public readonly record struct CurrencyOpening(string CurrencyCode, decimal Amount);

/// <summary>
/// A null CountedAmount means this currency has not been counted yet.
/// </summary>
public readonly record struct CurrencyCount(
    string CurrencyCode,
    decimal ExpectedAmount,
    decimal? CountedAmount,
    decimal? ClosingExchangeRate);
