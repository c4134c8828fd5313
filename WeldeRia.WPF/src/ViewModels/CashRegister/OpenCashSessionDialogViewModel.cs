using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Cash;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.CashRegister;

/// <summary>
/// Dialog ViewModel for opening a cash session: collects the main currency's
/// starting amount (which opens the drawer) plus one starting amount per foreign
/// currency and an optional note, then closes the root dialog with a
/// <see cref="CashSessionOpeningResult" />.
/// </summary>
public partial class OpenCashSessionDialogViewModel : ObservableValidator
{
    /// <summary>
    /// Range on a decimal compared against double.MaxValue; in practice the check rejects
    /// negatives.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(OpenSessionCommand))]
    [Range(0, double.MaxValue, ErrorMessage = "El monto inicial no puede ser negativo")]
    private decimal openingAmount;

    /// <summary>
    /// Null or empty is allowed; only length is limited.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(OpenSessionCommand))]
    [MaxLength(60, ErrorMessage = "Máximo 60 carácteres")]
    private string? openingNote;

    /// <summary>
    /// Set once the command fires so a double click cannot close the dialog or submit the result
    /// twice.
    /// </summary>
    private bool _openPressed;

    /// <param name="settingsStore">
    /// Supplies the configured currency symbol and the register's foreign currencies.
    /// </param>
    public OpenCashSessionDialogViewModel(SettingsStore settingsStore)
    {
        Currency = settingsStore.CurrencySymbol;
        // Each foreign item re-queries the command's CanExecute when its amount changes, because
        // its errors are not on this view model.
        ForeignAmounts = settingsStore.ForeignCurrencies
            .Select(c => new CurrencyAmountItem(c.Item1.Code, Currency, opening: true, changed: () => OpenSessionCommand.NotifyCanExecuteChanged()))
            .ToList();
    }

    /// <summary>The configured currency symbol, used to label the amount hints.</summary>
    public string Currency { get; }

    /// <summary>One starting amount per foreign currency — each opens its own drawer.</summary>
    public IReadOnlyList<CurrencyAmountItem> ForeignAmounts { get; }

    /// <summary>Hint for the main currency's starting amount, naming the configured symbol.</summary>
    public string OpeningAmountHint => $"Monto inicial ({Currency})";

    /// <summary>
    /// CanExecute also covers the foreign items' errors, not just this view model's own.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSession))]
    private void OpenSession()
    {
        _openPressed = true;
        // The null-forgiving operator is sound here: every foreign item was built from a currency
        // code.
        DialogHost.Close("RootDialog",
            new CashSessionOpeningResult(OpeningAmount, OpeningNote,
                ForeignAmounts.Select(c => new CurrencyOpening(c.CurrencyCode!, c.Amount)).ToList()));
    }

    /// <summary>
    /// False once pressed, or while the main amount, the note or any foreign amount has a
    /// validation error.
    /// </summary>
    private bool CanOpenSession() => !_openPressed && !HasErrors && ForeignAmounts.All(c => !c.HasErrors);
}
