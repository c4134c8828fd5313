/*
 * Backs the close-cash-session dialog. It collects the counted cash and an optional note,
 * validates both, and classifies the count against ExpectedAmount through CashSessionTotals.
 * SetCurrencyInputs builds one count row per currency line, and each row re-queries the close
 * command when it changes. CloseSession closes "RootDialog" with a CashSessionClosingResult. After
 * that, _closePressed keeps the command disabled, so a result is produced at most once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Cash;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.CashRegister;

public partial class CloseCashSessionDialogViewModel : ObservableValidator
{
    public string Currency { get; }

    public decimal ForeignPaymentChange { get; set; }

    public IReadOnlyList<CurrencyAmountItem> CurrencyCounts { get; private set; } = Array.Empty<CurrencyAmountItem>();

    /// <summary>
    /// More than one row means foreign currencies are present. In that case CloseSession takes the
    /// main counted amount from the first row instead of CountedAmount.
    /// </summary>
    public bool HasForeignCounts => CurrencyCounts.Count > 1;

    public void SetCurrencyInputs(IReadOnlyList<CurrencyCashLine> inputs, SettingsStore settings)
    {
        // Each row receives the main symbol and the CanViewExpectedCash value as it is at this
        // moment. Its rate comes from settings for that code, or is null when the code is null or
        // has no configured currency. The changed callback lets a row's validation errors enable
        // or disable closing.
        CurrencyCounts = inputs.Select(line =>
            new CurrencyAmountItem(
                line.CurrencyCode,
                Currency,
                false,
                line,
                CanViewExpectedCash,
                line.CurrencyCode is { } code ? settings.ForeignCurrencyFor(code)?.Rate : null,
                Currency,
                changed: () => CloseSessionCommand.NotifyCanExecuteChanged()))
            .ToList();
        // The private setter raises no notification, so both dependent properties are announced
        // here.
        OnPropertyChanged(nameof(CurrencyCounts));
        OnPropertyChanged(nameof(HasForeignCounts));
    }

    public string CountedAmountHint => "Efectivo contado (" + Currency + ")";

    public decimal OpeningAmount { get; set; }

    public decimal CashSales { get; set; }

    public decimal CustomerPayments { get; set; }

    public decimal CashIn { get; set; }

    public decimal CashOut { get; set; }

    public decimal CashRefunds { get; set; }

    public bool HasCashRefunds => CashRefunds > 0;

    public decimal ExpectedAmount { get; set; }

    /// <summary>
    /// The Range check rejects negative counts. Each change refreshes the difference, the
    /// verdict-based properties and the close command.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(CloseSessionCommand))]
    [Range(0d, double.MaxValue, ErrorMessage = "El monto contado no puede ser negativo")]
    [NotifyPropertyChangedFor(nameof(DifferenceAmount))]
    [NotifyPropertyChangedFor(nameof(DifferenceDisplayAmount))]
    [NotifyPropertyChangedFor(nameof(DifferenceLabel))]
    [NotifyPropertyChangedFor(nameof(IsShortfall))]
    [NotifyPropertyChangedFor(nameof(IsSurplus))]
    [NotifyPropertyChangedFor(nameof(IsBalanced))]
    private decimal countedAmount;

    private bool _closePressed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifferenceLabel))]
    [NotifyPropertyChangedFor(nameof(IsShortfall))]
    [NotifyPropertyChangedFor(nameof(IsSurplus))]
    [NotifyPropertyChangedFor(nameof(IsBalanced))]
    private bool hasCounted;

    /// <summary>
    /// The generated setter runs this hook only when the value actually changes. Entering 0 while
    /// the amount is still 0 therefore leaves HasCounted false.
    /// </summary>
    partial void OnCountedAmountChanged(decimal value)
    {
        this.HasCounted = true;
    }

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(CloseSessionCommand))]
    [MaxLength(60, ErrorMessage = "Máximo 60 carácteres")]
    private string closingNote;

    public decimal DifferenceAmount =>
        CashSessionTotals.ResolveDifference(ExpectedAmount, CountedAmount);
    public decimal DifferenceDisplayAmount =>
        CashSessionTotals.ResolveDisplayDifference(DifferenceAmount);

    /// <summary>
    /// Until HasCounted is set, a null count is passed, so DifferenceLabel falls to its prompt arm
    /// unless Judge returns one of the three named verdicts.
    /// </summary>
    private CashCountVerdict Verdict =>
        CashSessionTotals.Judge(ExpectedAmount, HasCounted ? CountedAmount : null);

    public bool IsSurplus => Verdict is CashCountVerdict.Surplus;
    public bool IsShortfall => Verdict is CashCountVerdict.Shortfall;
    public bool IsBalanced => Verdict is CashCountVerdict.Balanced;

    public string DifferenceLabel => Verdict switch
    {
        CashCountVerdict.Surplus => "Sobrante",
        CashCountVerdict.Shortfall => "Faltante",
        CashCountVerdict.Balanced => "La caja cuadra",
        _ => "Cuenta el efectivo para ver la diferencia"
    };

    public bool CanViewExpectedCash { get; set; } = true;

    public CloseCashSessionDialogViewModel(SettingsStore settingsStore)
    {
        // The symbol is read once here; later changes in settings are not picked up.
        Currency = settingsStore.CurrencySymbol;
    }

    [RelayCommand(CanExecute = nameof(CanCloseSession))]
    void CloseSession()
    {
        _closePressed = true;
        // Rows without a currency code are left out of the per-currency list. Each included row
        // carries its expected amount, counted amount and closing rate.
        DialogHost.Close("RootDialog",
            new CashSessionClosingResult(
                HasForeignCounts ? CurrencyCounts[0].Amount : CountedAmount,
                ExpectedAmount,
                ClosingNote,
                CurrencyCounts
                    .Where(c => c.CurrencyCode is not null)
                    .Select(c => new Domain.Cash.CurrencyCount(
                        c.CurrencyCode!,
                        c.Line.ExpectedAmount,
                        c.Amount,
                        c.ClosingRate))
                    .ToList()));
    }

    /// <summary>
    /// Closing is blocked once the dialog has already closed. It is also blocked while this model
    /// or any currency row has validation errors.
    /// </summary>
    private bool CanCloseSession()
    {
        if (_closePressed || HasErrors) return false;

        return CurrencyCounts.All(c => !c.HasErrors);
    }
}
