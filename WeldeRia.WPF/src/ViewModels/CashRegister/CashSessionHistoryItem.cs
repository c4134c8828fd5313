/*
 * Holds one cash session's summary for a history list and turns its expected, counted and
 * difference amounts into culture-formatted text. The text has one line for the main currency plus
 * one line for each other currency that had activity. Its details command passes the session Id to
 * the history dialog view model it was built with, which does the loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Models;
using WeldeRia.WPF.Converters;

namespace WeldeRia.WPF.ViewModels.CashRegister;

public partial class CashSessionHistoryItem : ObservableObject
{
    public int Id { get; set; }
    public DateTime OpenedAtLocal { get; set; }
    public DateTime? ClosedAtLocal { get; set; }
    public decimal OpeningAmount { get; set; }
    public decimal? ExpectedAmount { get; set; }
    public decimal? CountedAmount { get; set; }
    public decimal? DifferenceAmount { get; set; }

    public string MainSymbol { get; set; } = "";

    public IReadOnlyList<CashSessionCurrency> Currencies { get; set; } = Array.Empty<CashSessionCurrency>();

    public CultureText ExpectedText => MoneyLines(ExpectedAmount, c => c.ExpectedAmount);
    public CultureText CountedText => MoneyLines(CountedAmount, c => c.CountedAmount);
    public CultureText DifferenceText => MoneyLines(DifferenceAmount, c => c.DifferenceAmount);

    /// <summary>
    /// The text is built inside CultureText's callback, so the number format comes from whatever
    /// provider is passed in. The same selector shape serves all three amount properties.
    /// </summary>
    private CultureText MoneyLines(decimal? main, Func<CashSessionCurrency, decimal?> value) =>
        new(provider =>
        {
            // A currency is listed only if it has an expected amount or a nonzero opening amount.
            // This keeps unused currencies out of the text.
            var everywhere = Currencies
                .Where(c => c.ExpectedAmount is not null || c.OpeningAmount != 0)
                .ToList();

            // With nothing listed, the result is a single main line, or an empty string when the
            // main amount is null.
            if (everywhere.Count == 0)
                return main is { } only ? Line(MainSymbol, only) : "";

            // The main line always comes first, showing "—" when it is null. Each listed currency
            // follows with its value, or "CODE —" when its selected value is null.
            return string.Join('\n',
                new[] { main is { } m ? Line(MainSymbol, m) : "—" }
                    .Concat(everywhere.Select(c =>
                        value(c) is { } v ? Line(c.CurrencyCode, v) : $"{c.CurrencyCode} —")));

            // The sign is placed before the symbol and the absolute value is formatted. For
            // example, "$" and -12.5 with an invariant provider give "-$ 12.50".
            string Line(string symbol, decimal amount) =>
                (amount < 0 ? "-" : "") + symbol + " " + Math.Abs(amount).ToString("N2", provider);
        });

    public bool IsOpen { get; set; }
    public string StatusLabel => IsOpen ? "Abierta" : "Cerrada";

    public string OpenedByName { get; set; } = string.Empty;
    public string ClosedByName { get; set; } = string.Empty;

    /// <summary>
    /// This generates the DetailsButtonIsEnabled property with change notification. This class
    /// never changes it.
    /// </summary>
    [ObservableProperty]
    private bool detailsButtonIsEnabled = true;

    private readonly CashSessionHistoryDialogViewModel _historyDialogViewModel;

    public CashSessionHistoryItem(CashSessionHistoryDialogViewModel historyDialogViewModel)
    {
        _historyDialogViewModel = historyDialogViewModel;
    }

    [RelayCommand]
    private async Task ShowSessionDetails()
    {
        await _historyDialogViewModel.LoadSessionDetailsAsync(this.Id);
    }
}
