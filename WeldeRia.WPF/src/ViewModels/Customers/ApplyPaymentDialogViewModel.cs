/*
 * Records a payment against a customer's balance, either in the main currency or in a foreign
 * currency picked from a row of chips. Every input change (amount, payment method, chip, change
 * currency, typed change) funnels into Recalculate. Recalculate asks DebtPayment for a foreign or
 * main-currency result, refreshes the derived display properties, and revalidates the amount once
 * the user has typed one. ValidateAmount repeats the same DebtPayment calls, so its error messages
 * agree with the computed result. ApplyPayment turns whichever result exists into an
 * ApplyPaymentResult and closes the "RootDialog" host with it, gated by CanApplyPayment.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.Sale;

namespace WeldeRia.WPF.ViewModels.Customers;

public partial class ApplyPaymentDialogViewModel : ObservableValidator
{
    private readonly IReadOnlyList<ForeignCurrency> _currencies;
    private readonly string _mainSymbol;
    private readonly CashRounding? _rounding;
    /// <summary>Whether change in a currency is asked with its cents (Ajustes › Ventas).</summary>
    private readonly Func<string, bool> _changeWithCents = _ => false;

    /// <summary>
    /// Set once the payment is applied, so CanApplyPayment blocks a second submission.
    /// </summary>
    private bool _applyPressed;
    /// <summary>
    /// Keeps validation silent until an amount has been entered, and is reset when the chip
    /// changes, so a fresh currency does not open with an error.
    /// </summary>
    private bool _hasTyped;

    /// <summary>
    /// After Recalculate, _foreignPayment is set only while a chip is selected and _mainPayment
    /// only while none is.
    /// </summary>
    private DebtPaymentResult? _foreignPayment;
    private MainDebtPaymentResult? _mainPayment;

    [ObservableProperty]
    private decimal currentBalance;

    /// <summary>
    /// Range rejects anything below 0.01, and ValidateAmount maps DebtPayment problems to messages;
    /// each change also re-queries ApplyPaymentCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(ApplyPaymentCommand))]
    [Range(0.01, double.MaxValue, ErrorMessage = "El monto a pagar no puede ser 0")]
    [CustomValidation(typeof(ApplyPaymentDialogViewModel), nameof(ValidateAmount))]
    private decimal paymentAmount;

    /// <summary>
    /// SelectedPaymentMethod checks card, then transfer, and otherwise reports cash, so cash is the
    /// fallback when no flag is set.
    /// </summary>
    [ObservableProperty]
    private bool isCashPayment = true;

    [ObservableProperty]
    private bool isCardPayment;

    [ObservableProperty]
    private bool isTransferPayment;

    [ObservableProperty]
    private CheckoutChipItem? selectedChip;

    /// <summary>
    /// Reset to the first option whenever the chip changes; a change re-runs the suggestion.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangeSplit))]
    [NotifyPropertyChangedFor(nameof(ChangeOtherCode))]
    private ChangeOption? selectedChangeCurrency;

    /// <summary>
    /// Amount of change handed back in the other currency when the change is split; Recalculate
    /// suggests it until the user types a value.
    /// </summary>
    [ObservableProperty]
    private decimal changeOther;

    /// <summary>
    /// _changeOtherTyped makes a typed ChangeOther the exact change request; _suggestingChangeOther
    /// stops the code's own suggestion from counting as typing.
    /// </summary>
    private bool _changeOtherTyped;
    private bool _suggestingChangeOther;

    public int Id { get; set; }
    public bool ShowsCurrencies => _currencies.Count > 0;
    public bool IsForeignSelected => SelectedChip is not null;

    public string CustomerName { get; set; } = string.Empty;

    public IReadOnlyList<CheckoutChipItem> CurrencyChips { get; private set; } = Array.Empty<CheckoutChipItem>();
    public IReadOnlyList<ChangeOption> ChangeOptions { get; }

    /// <summary>
    /// Converts each configured currency into a ForeignCurrency from its code and rate.
    /// </summary>
    public ApplyPaymentDialogViewModel(SettingsStore settings)
        : this(
            settings.CurrencySymbol,
            settings.ForeignCurrencies.Select(c => new ForeignCurrency(c.Currency.Code, c.Rate.Rate)).ToList(),
            settings.CashRounding)
    {
        // Replaces the default, which asks for no cents in any currency.
        _changeWithCents = settings.ChangeWithCents;
    }

    /// <summary>
    /// With no currencies and no rounding, no chips are built, ShowsCurrencies is false and
    /// DebtRounding stays 0.
    /// </summary>
    public ApplyPaymentDialogViewModel()
        : this("", Array.Empty<ForeignCurrency>(), null)
    {
    }

    private ApplyPaymentDialogViewModel(
        string mainSymbol,
        IReadOnlyList<ForeignCurrency> currencies,
        CashRounding? rounding)
    {
        _mainSymbol = mainSymbol;
        _currencies = currencies;
        _rounding = rounding;
        ChangeOptions = CheckoutCurrencies.ChangeOptions(currencies);
        // Assigned to the field, so OnSelectedChangeCurrencyChanged does not run during
        // construction.
        selectedChangeCurrency = ChangeOptions[0];
        BuildChips();
    }

    public string ChangeOtherCode => SelectedChangeCurrency?.Currency?.Code ?? string.Empty;

    /// <summary>
    /// True only when change is actually shown and the chosen option splits it across currencies.
    /// </summary>
    public bool IsChangeSplit => ShowsChange && (SelectedChangeCurrency?.Split ?? false);

    /// <summary>
    /// Empty unless the foreign result reports ChangeOverLimit and names the currency whose limit
    /// was exceeded.
    /// </summary>
    public Converters.CultureText ChangeProblemText => new(provider =>
        _foreignPayment is { Problem: DebtPaymentProblem.ChangeOverLimit } p && p.ChangeMaxCode is { } code
            ? ChangeSplit.TooMuch(code, p.ChangeMax, provider)
            : "");

    public bool HasChangeProblem => _foreignPayment?.Problem == DebtPaymentProblem.ChangeOverLimit;

    public string SelectedPaymentMethod =>
        IsCardPayment ? "Tarjeta" : IsTransferPayment ? "Transferencia" : "Efectivo";

    public string AmountHint => SelectedChip is { } chip
        ? CheckoutCurrencies.ReceivedHint(chip.Code)
        : "Cantidad a abonar";

    /// <summary>
    /// Only a main-currency cash payment is rounded. If SettleInCash returned 10.50 for a balance
    /// of 10.47, this is 0.03, and CurrentBalanceText shows 10.50 next to the unrounded 10.47.
    /// </summary>
    private decimal DebtRounding => IsForeignSelected || !IsCashPayment
        ? 0m
        : DebtPayment.SettleInCash(CurrentBalance, _rounding) - CurrentBalance;

    public bool IsRoundingVisible => DebtRounding != 0m;

    public Converters.CultureText CurrentBalanceText => new(provider =>
        new CheckoutFigure(CurrentBalance + DebtRounding).Text(_mainSymbol, provider));

    public Converters.CultureText UnroundedBalanceText => new(provider =>
        new CheckoutFigure(CurrentBalance).Text(_mainSymbol, provider));

    public Converters.CultureText RoundingText => new(provider =>
        "Redondeo " + CashRounding.Signed(DebtRounding, provider, _mainSymbol));

    public Converters.CultureText RateEquationText => new(provider =>
        SelectedChip is { } chip
            ? ForeignMoney.RateLabel(chip.Code, chip.Currency.Rate, _mainSymbol, provider)
            : "");

    /// <summary>
    /// Prefers the amount from the foreign result, which is expressed in the main currency, over
    /// the raw typed figure.
    /// </summary>
    public Converters.CultureText PaymentText => new(provider =>
        new CheckoutFigure(_foreignPayment?.Amount ?? PaymentAmount).Text(_mainSymbol, provider));

    public bool ShowsReceivedWorth => IsForeignSelected && IsCashPayment;

    public Converters.CultureText ReceivedWorthText => new(provider =>
        SelectedChip is not { } chip
            ? ""
            : ForeignMoney.MainText(_mainSymbol,
                ForeignMoney.ReceivedWorth(PaymentAmount, chip.Currency.Rate, CurrentBalance), provider));

    /// <summary>
    /// Change appears only for a cash payment in a foreign currency whose worth exceeds the
    /// balance.
    /// </summary>
    public bool ShowsChange =>
        SelectedChip is { } chip && IsCashPayment &&
        ForeignMoney.MainChange(PaymentAmount, chip.Currency.Rate, CurrentBalance) > 0m;

    /// <summary>
    /// Shows change in the chosen foreign currency when a valid, unsplit result gives no
    /// main-currency change but positive foreign change. Otherwise it shows main-currency change,
    /// or 0 when the result is missing or invalid.
    /// </summary>
    public Converters.CultureText ChangeText => new(provider =>
        _foreignPayment is { IsValid: true, MainChange: 0m, ForeignChange: > 0m } vuelto &&
        SelectedChangeCurrency is { Split: false } change && change.Currency is { } currency
            ? ForeignMoney.ForeignText(currency.Code, vuelto.ForeignChange, provider)
            : ForeignMoney.MainText(_mainSymbol, _foreignPayment is { IsValid: true } f ? f.MainChange : 0m, provider));

    public bool ShowsChangeOtherWorth => IsChangeSplit && ShowsChange && ChangeOther > 0m;

    public Converters.CultureText ChangeOtherWorthText => new(provider =>
        SelectedChangeCurrency?.Currency is not { } currency
            ? ""
            : ForeignMoney.MainText(_mainSymbol, ForeignMoney.Worth(ChangeOther, currency.Rate), provider));

    /// <summary>
    /// Rebuilding the chips clears any selection, because chip lists depend on the balance.
    /// </summary>
    partial void OnCurrentBalanceChanged(decimal value)
    {
        BuildChips();
        Recalculate();
    }

    partial void OnPaymentAmountChanged(decimal value)
    {
        _hasTyped = true;
        SuggestAgain();
    }

    partial void OnIsCashPaymentChanged(bool value)
    {
        SuggestAgain();
    }

    partial void OnIsCardPaymentChanged(bool value)
    {
        SuggestAgain();
    }

    partial void OnIsTransferPaymentChanged(bool value)
    {
        SuggestAgain();
    }

    /// <summary>
    /// Switching currency starts over: the amount is zeroed and its errors cleared, and _hasTyped
    /// is reset after the zeroing so the final recalculation does not validate.
    /// </summary>
    partial void OnSelectedChipChanged(CheckoutChipItem? value)
    {
        SelectedChangeCurrency = ChangeOptions[0];
        PaymentAmount = 0m;
        _hasTyped = false;
        ClearErrors(nameof(PaymentAmount));
        SuggestAgain();
    }

    partial void OnSelectedChangeCurrencyChanged(ChangeOption? value)
    {
        SuggestAgain();
    }

    partial void OnChangeOtherChanged(decimal value)
    {
        // Ignores the assignment Recalculate makes while suggesting a value.
        if (_suggestingChangeOther)
        {
            return;
        }

        _changeOtherTyped = true;
        Recalculate();
    }

    /// <summary>
    /// The old chips are deselected before being replaced. CurrencyChips has a plain setter, so its
    /// change notification is raised by hand.
    /// </summary>
    private void BuildChips()
    {
        foreach (var old in CurrencyChips)
        {
            old.IsSelected = false;
        }
        SelectedChip = null;

        CurrencyChips = CheckoutCurrencies.Chips(CurrentBalance, _currencies)
            .Select(c => new CheckoutChipItem(c, OnChipToggled))
            .ToList();

        OnPropertyChanged(nameof(CurrencyChips));
        OnPropertyChanged(nameof(CurrentBalanceText));
    }

    /// <summary>
    /// Keeps at most one chip selected. Deselecting a chip other than the selected one changes
    /// nothing.
    /// </summary>
    private void OnChipToggled(CheckoutChipItem chip)
    {
        if (chip.IsSelected)
        {
            SelectedChip = chip;
            foreach (var other in CurrencyChips)
            {
                if (!ReferenceEquals(other, chip))
                {
                    other.IsSelected = false;
                }
            }
        }
        else if (ReferenceEquals(SelectedChip, chip))
        {
            SelectedChip = null;
        }
    }

    /// <summary>
    /// Drops any typed change so that Recalculate proposes a new figure.
    /// </summary>
    private void SuggestAgain()
    {
        _changeOtherTyped = false;
        Recalculate();
    }

    private ChangeInOther? ChangeRequest()
    {
        if (SelectedChangeCurrency is not { } change)
        {
            return null;
        }

        // Without a typed value the request passes null, leaving the amount to the option itself.
        // WithCents comes from settings per currency code.
        decimal? exact = _changeOtherTyped ? ChangeOther : null;
        return change.Request(exact) is { } request
            ? request with { WithCents = _changeWithCents(request.Currency.Code) }
            : null;
    }

    /// <summary>
    /// Takes the amount as a parameter so ValidateAmount can test a candidate value before it is
    /// stored.
    /// </summary>
    private DebtPaymentResult? ResolveForeign(decimal amount)
    {
        if (SelectedChip is not { } chip)
        {
            return null;
        }

        return DebtPayment.InForeign(
            SelectedPaymentMethod, CurrentBalance, chip.Currency, amount, ChangeRequest(), _rounding);
    }

    private void Recalculate()
    {
        _foreignPayment = ResolveForeign(PaymentAmount);
        _mainPayment = SelectedChip is null
            ? DebtPayment.InMain(SelectedPaymentMethod, CurrentBalance, PaymentAmount, _rounding)
            : null;

        // Writes the suggestion inside the guard, so OnChangeOtherChanged does not mark it as
        // typed.
        if (IsChangeSplit && !_changeOtherTyped)
        {
            _suggestingChangeOther = true;
            ChangeOther = _foreignPayment is { IsValid: true } f ? f.ForeignChange : 0m;
            _suggestingChangeOther = false;
        }

        if (_hasTyped)
        {
            ValidateProperty(PaymentAmount, nameof(PaymentAmount));
        }

        // Every derived property reads _foreignPayment, _mainPayment or the inputs, so all of them
        // are refreshed after each recalculation.
        foreach (var name in new[]
        {
            nameof(AmountHint), nameof(IsForeignSelected), nameof(RateEquationText), nameof(PaymentText),
            nameof(ShowsChange), nameof(IsChangeSplit), nameof(ChangeText), nameof(ChangeProblemText),
            nameof(HasChangeProblem), nameof(CurrentBalanceText), nameof(UnroundedBalanceText),
            nameof(RoundingText), nameof(IsRoundingVisible),
            nameof(ShowsReceivedWorth), nameof(ReceivedWorthText),
            nameof(ShowsChangeOtherWorth), nameof(ChangeOtherWorthText)
        })
        {
            OnPropertyChanged(name);
        }

        ApplyPaymentCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Static so CustomValidation can call it; the view model comes from context.ObjectInstance.
    /// </summary>
    public static ValidationResult? ValidateAmount(decimal amount, ValidationContext context)
    {
        var vm = (ApplyPaymentDialogViewModel)context.ObjectInstance;
        var problem = vm.SelectedChip is not null
            ? vm.ResolveForeign(amount)!.Problem
            : DebtPayment.InMain(vm.SelectedPaymentMethod, vm.CurrentBalance, amount, vm._rounding).Problem;

        return problem switch
        {
            DebtPaymentProblem.OverDebt => new ValidationResult("No puedes abonar una cantidad mayor a la deuda total"),
            DebtPaymentProblem.Zero => amount > 0
                ? new ValidationResult("El monto a pagar no puede ser 0")
                : ValidationResult.Success,
            _ => ValidationResult.Success
        };
    }

    [RelayCommand(CanExecute = nameof(CanApplyPayment))]
    private void ApplyPayment()
    {
        _applyPressed = true;
        // A foreign result supplies every currency field; otherwise only the amount, method and
        // cash rounding from the main-currency result are filled in.
        var result = _foreignPayment is { } f
            ? new ApplyPaymentResult(
                Amount: f.Amount,
                PaymentMethod: f.Method,
                CurrencyCode: f.Currency.Code,
                ExchangeRate: f.Currency.Rate,
                ForeignAmount: f.ForeignAmount,
                ForeignChange: f.ForeignChange,
                MainChange: f.MainChange,
                ChangeCurrencyCode: f.ChangeCurrencyCode,
                ChangeExchangeRate: f.ChangeExchangeRate,
                CashRounding: f.CashRounding)
            : new ApplyPaymentResult(
                Amount: _mainPayment?.Amount ?? PaymentAmount,
                PaymentMethod: SelectedPaymentMethod,
                CurrencyCode: null,
                ExchangeRate: null,
                ForeignAmount: null,
                ForeignChange: null,
                MainChange: null,
                ChangeCurrencyCode: null,
                ChangeExchangeRate: null,
                CashRounding: _mainPayment?.CashRounding ?? 0m);

        DialogHost.Close("RootDialog", result);
    }

    /// <summary>
    /// Requires a positive amount with no validation errors, a valid result from whichever path is
    /// active, and no earlier apply.
    /// </summary>
    private bool CanApplyPayment() =>
        !_applyPressed &&
        !HasErrors &&
        PaymentAmount > 0m &&
        (_foreignPayment is null || _foreignPayment.IsValid) &&
        (_mainPayment is null || _mainPayment.IsValid);
}
