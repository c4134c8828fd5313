using WeldeRia.Domain.Cash;
using WeldeRia.WPF.Converters;
using WeldeRia.WPF.ViewModels.CashRegister;

namespace WeldeRia.WPF.Services;

/// <summary>
/// One currency's section of the closing receipt.
/// <c>CurrencyCode</c> is null for the main currency's section.
/// </summary>
public sealed record CashCurrencyReport(
    string? CurrencyCode,
    string Currency,
    CashSessionInput Input,
    decimal ExpectedAmount,
    decimal? CountedAmount,
    decimal? DifferenceAmount,
    decimal? ClosingExchangeRate,
    string MainSymbol)
{
    /// <summary>
    /// A null CurrencyCode marks the main currency's section, which gets the unsuffixed title.
    /// </summary>
    public string Title =>
        CurrencyCode is null
            ? "Efectivo esperado"
            : "Efectivo esperado en " + CurrencyCode;

    // CultureText's text is built by the provider it's formatted with, so each property
    // below formats with the provider it is given.

    /// <summary>Expected balance in this currency.</summary>
    public CultureText ExpectedText => new(provider => $"{Currency} {ExpectedAmount.ToString("N2", provider)}");

    /// <summary>The physical count; "—" when nothing was counted in this currency.</summary>
    public CultureText CountedText => new(provider =>
        CountedAmount is { } counted ? $"{Currency} {counted.ToString("N2", provider)}" : "—");

    /// <summary>Short / over / balanced, in this currency and in the main currency at close.</summary>
    public CultureText DifferenceText => new(provider =>
    {
        // A null difference means nothing was counted, shown as a dash rather than zero.
        if (DifferenceAmount is not { } difference)
            return "—";

        // Positive means more cash than expected, negative means less; the amount is shown
        // unsigned, e.g. -12.50 reads "Faltante … 12.50".
        var label = difference > 0 ? "Sobrante" : difference < 0 ? "Faltante" : "La caja cuadra";
        var sameCurrency = $"{label} {Currency} {Math.Abs(difference).ToString("N2", provider)}";
        // Only foreign-currency sections get a main-currency equivalent, and only when
        // DifferenceEquivalent returns a value for the closing rate.
        var mainCurrency = CurrencyCode is not null
            && CurrencyCash.DifferenceEquivalent(difference, ClosingExchangeRate) is { } main
                ? $"{MainSymbol} {main.ToString("N2", provider)}"
                : null;

        return mainCurrency is null ? sameCurrency : $"{sameCurrency} ({mainCurrency})";
    });

    /// <summary>How the expected total breaks into main and foreign coins/notes/other, reusing the
    /// same <see cref="CashBreakdownItem"/> the denomination summary already shows — only the
    /// "Efectivo esperado" line's amount differs between sections (this currency's own amount).</summary>
    public IReadOnlyList<CashBreakdownItem> Breakdown =>
        CashBreakdownItem.From(Input, Currency)
            .Select(item => item.Label == "Efectivo esperado" ? item with { Amount = ExpectedAmount } : item)
            .ToList();
}
