using System;
using System.Collections.Generic;
using System.Linq;
using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// An amount plus the currency it is shown in. A null <c>Code</c> is the store's
/// main currency.
/// </summary>
public readonly record struct CheckoutFigure(decimal Amount, string? Code = null)
{
    /// <summary>
    /// The main symbol and the provider are ignored for foreign figures; those show the code
    /// instead.
    /// </summary>
    public string Text(string mainSymbol, IFormatProvider provider)
        => Code is null
            ? ForeignMoney.MainText(mainSymbol, Amount, provider)
            : ForeignMoney.ForeignText(Code, Amount, provider);
}

/// <summary>
/// Currency rules shared by the checkout screen: labels, quick-pay amounts,
/// change options and the worth of foreign cash handed over.
/// </summary>
public static class CheckoutCurrencies
{
    /// <summary>What the received-amount box says it holds.</summary>
    public static string ReceivedHint(string? code)
        => code is null ? "Monto recibido" : $"Monto recibido en {code}";

    /// <summary>
    /// What a cashier types while selling cash in another currency: the foreign
    /// form that <see cref="ForeignCashInput"/> records.
    /// </summary>
    public static string ForeignCashHint(string code) => $"Efectivo recibido en {code}";

    /// <summary>
    /// The label of a change option whose pick is a foreign currency.
    /// </summary>
    public static string ChangeInForeignLabel(string code) => $"Vuelto en {code}";

    /// <summary>
    /// The quick-pay buttons wear the total in each configured currency.
    /// </summary>
    public static IReadOnlyList<CheckoutCurrencyChip> Chips(
        decimal total, IEnumerable<ForeignCurrency> currencies)
        => currencies.Select(currency => new CheckoutCurrencyChip(
            currency, ForeignMoney.Asked(total, currency.Rate))).ToList();

    /// <summary>
    /// The quick-pay buttons are shown only when there are foreign currencies,
    /// the ticket is not mixed and the sale is not on credit.
    /// </summary>
    public static bool ShowsChips(bool isMixed, string? method, int currencyCount)
        => currencyCount > 0 && !isMixed && method != "Crédito";

    /// <summary>
    /// The main currency first, foreign ones after.
    /// </summary>
    public static IReadOnlyList<CheckoutCurrencyOption> Options(
        string mainSymbol, IEnumerable<ForeignCurrency> currencies)
        => new List<CheckoutCurrencyOption> { new(mainSymbol, null) }
            .Concat(currencies.Select(currency => new CheckoutCurrencyOption(currency.Code, currency)))
            .ToList();

    /// <summary>
    /// Asking which currency change should come in matters only when a cash payment
    /// is in the ticket.
    /// </summary>
    public static bool OffersChangeCurrency(bool isMixed, string? method, int currencyCount)
        => currencyCount > 0 && (isMixed || PaymentMethods.IsCash(method));

    /// <summary>
    /// The main currency first, then each foreign currency, then a split into two
    /// currencies for each foreign one.
    /// </summary>
    public static IReadOnlyList<ChangeOption> ChangeOptions(
        IReadOnlyList<ForeignCurrency> currencies)
        => new List<ChangeOption> { new("Moneda principal", null, false) }
            .Concat(currencies.Select(currency =>
                new ChangeOption(currency.Code, currency, false)))
            .Concat(currencies.Select(currency => new ChangeOption(
                currencies.Count == 1
                    ? "En dos monedas"
                    : $"En dos monedas ({currency.Code})",
                currency, true)))
            .ToList();

    /// <summary>
    /// The currency a cashier's choice resolves to: null picks the main currency,
    /// a known code picks that foreign one, and an unknown code gives null.
    /// </summary>
    public static ForeignCurrency? DefaultChangeCurrency(
        string? chosenCode, IEnumerable<ForeignCurrency> currencies)
        => chosenCode is null ? null : currencies.Cast<ForeignCurrency?>()
            .FirstOrDefault(c => c!.Value.Code == chosenCode);

    /// <summary>
    /// Whether a valid payment leaves change in any currency.
    /// </summary>
    public static bool HasChange(CheckoutPaymentResult result)
        => result.IsValid && (result.Change > 0 || result.ForeignChange > 0);

    /// <summary>
    /// What change figures read. Without foreign change it is one main-currency
    /// line; with foreign change and main change both, the foreign one comes first
    /// and the main one follows it.
    /// </summary>
    public static IReadOnlyList<CheckoutFigure> ChangeFigures(
        decimal mainChange, decimal foreignChange, string? foreignCode)
    {
        // A missing code or a zero or negative foreign change falls back to one main line, even
        // when the main change is zero too, so the caller always gets at least one figure.
        if (foreignCode is null || foreignChange <= 0)
            return new[] { new CheckoutFigure(mainChange) };
        // Main change of zero or less is dropped only when a foreign figure exists to show
        // instead.
        return mainChange <= 0
            ? new[] { new CheckoutFigure(foreignChange, foreignCode) }
            : new[] { new CheckoutFigure(foreignChange, foreignCode), new CheckoutFigure(mainChange) };
    }

    /// <summary>
    /// What the foreign-currency parts of a method have deducted from the ticket,
    /// in the main currency.
    /// </summary>
    public static decimal CoveredBy(CheckoutPaymentResult result, string method)
        => result.Parts.Where(part => part.Method == method && part.IsForeign)
            .Sum(part => part.Amount);

    /// <summary>
    /// What the foreign cash handed over is worth in the main currency. Each
    /// cash part in that currency is valued at the rate it was used at; when
    /// there is none, the currency's current rate is used.
    /// </summary>
    public static decimal ForeignCashWorth(
        CheckoutPaymentResult result, ForeignCurrency currency, decimal received)
    {
        // Nothing handed over is worth nothing, even when cash parts in that currency exist.
        if (received <= 0) return 0;
        // Matching is by code alone, so two cash parts in the same currency are summed together.
        var parts = result.Parts
            .Where(part => part.IsForeignCash && part.CurrencyCode == currency.Code)
            .ToList();
        // Parts already carry the rate they were used at, so their recorded worth wins over
        // today's rate; the received argument is only read when no part matches.
        return parts.Count == 0
            ? ForeignMoney.Worth(received, currency.Rate)
            : parts.Sum(part => part.ReceivedWorth);
    }

    /// <summary>
    /// What the drawer actually received. When foreign cash was handed over, the
    /// received amounts are followed by their total worth in the main currency.
    /// </summary>
    public static string CashReceived(
        CheckoutPaymentResult result, string mainSymbol, bool showsCurrencies,
        IFormatProvider provider)
    {
        // With no foreign cash the received text is just the main amount, with no " = " total
        // appended.
        if (result.ForeignCashReceived.Count == 0)
            return ForeignMoney.MainText(mainSymbol, result.CashReceived, provider);

        // The main cash received plus each foreign cash part at its own recorded worth; parts in
        // different foreign currencies all add into this one total.
        var worth = result.CashReceived
            + result.Parts.Where(part => part.IsForeignCash).Sum(part => part.ReceivedWorth);
        return PaymentTicketText.CashReceived(result, mainSymbol, provider)
            + " = " + ForeignMoney.MainText(mainSymbol, worth, provider);
    }
}
