namespace WeldeRia.Domain.Cash;

/// <summary>
/// What each currency's drawer is expected to hold at close. Each line uses one currency. Its amounts
/// must never be mixed with another currency's line.
/// </summary>
/// <param name="CurrencyCode">
/// Its code; <see langword="null"/> for main-currency cash, whose opening amount is entered at
/// startup and carried in the model already.
/// </param>
public sealed record CurrencyCashLine(string? CurrencyCode, CashSessionInput Input)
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
