/*
 * Backs a settings section where the user picks a main currency, lists foreign currencies with
 * exchange rates against it, toggles a daily rate prompt and configures cash rounding. The
 * constructor loads everything from SettingsStore, builds one rate row per saved foreign currency
 * and then applies the main currency. Each row's Changed event, like each currency or rounding
 * edit, re-raises the error state. ApplyTo writes the edited values into a Settings object.
 * Validation reaches the view through INotifyDataErrorInfo as one object-level list that merges
 * row errors with the missing-step error.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Converters;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>
/// One cash-rounding step in the wizard's "Cashier rounding" combo — the real
/// step value and its pre-formatted label.
/// </summary>
public sealed record RoundingStepChoice(decimal Step)
{
    /// <summary>
    /// The label is a function of the format provider, so the step text is produced for whatever
    /// culture the CultureText is rendered in.
    /// </summary>
    public CultureText Label { get; } = new(provider => CashRounding.StepLabel(Step, provider));
}

/// <summary>
/// One rounding-direction radio in "Cashier rounding" — the domain enum value
/// and its fixed label.
/// </summary>
public sealed record RoundingDirectionChoice(CashRoundingDirection Direction)
{
    public string Label => CashRounding.DirectionLabel(Direction);
}

/// <summary>
/// The wizard's Currency Exchange step.
/// </summary>
public partial class CurrenciesSettingsViewModel : ObservableObject, ISettingsSection, INotifyDataErrorInfo
{
    /// <summary>
    /// Returned by RoundingStepError and included by GetErrors when rounding is on but no step is
    /// chosen.
    /// </summary>
    public const string RoundingStepMissing = "Elige a cuánto redondear.";

    private readonly SettingsStore _settingsStore;
    private readonly UserSessionStore _session;
    /// <summary>
    /// Tracks the working main currency and is updated by SetMainCurrency; RefreshAvailable,
    /// CurrentMainSymbol and ApplyTo's save all read it rather than the store.
    /// </summary>
    private int _mainCurrencyId;

    public bool HasAvailableCurrencies => AvailableCurrencies.Count > 0;
    public List<Currency> Currencies { get; }

    [ObservableProperty]
    private bool askExchangeRateDaily;
    [ObservableProperty]
    private Currency selectedCurrency;

    /// <summary>
    /// The "Cashier rounding" control — its tickbox turns rounding on; the two
    /// dropdowns below it choose step &amp; direction.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoundingStepError))]
    [NotifyPropertyChangedFor(nameof(HasRoundingStepError))]
    [NotifyPropertyChangedFor(nameof(RoundingExample))]
    [NotifyPropertyChangedFor(nameof(HasRoundingExample))]
    private bool cashRoundingEnabled;

    /// <summary>
    /// Nullable because the constructor uses FirstOrDefault, so a stored step that matches none of
    /// CashRounding.Steps leaves nothing selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoundingStepError))]
    [NotifyPropertyChangedFor(nameof(HasRoundingStepError))]
    [NotifyPropertyChangedFor(nameof(RoundingExample))]
    [NotifyPropertyChangedFor(nameof(HasRoundingExample))]
    private RoundingStepChoice? selectedRoundingStep;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoundingExample))]
    private RoundingDirectionChoice selectedRoundingDirection;

    public IReadOnlyList<RoundingStepChoice> RoundingSteps { get; } =
        CashRounding.Steps.Select(step => new RoundingStepChoice(step)).ToList();

    public IReadOnlyList<RoundingDirectionChoice> RoundingDirections { get; } = new[]
    {
        new RoundingDirectionChoice(CashRoundingDirection.Nearest),
        new RoundingDirectionChoice(CashRoundingDirection.Up),
        new RoundingDirectionChoice(CashRoundingDirection.Down)
    };

    /// <summary>
    /// No step counts as an error only while rounding is enabled, so turning rounding off clears
    /// the error without choosing a step.
    /// </summary>
    public bool HasRoundingStepError => CashRoundingEnabled && SelectedRoundingStep is null;

    public string RoundingStepError =>
        HasRoundingStepError ? RoundingStepMissing : string.Empty;

    public bool HasRoundingExample => CashRoundingEnabled && SelectedRoundingStep is not null;

    /// <summary>
    /// This does not check CashRoundingEnabled; HasRoundingExample is the property that combines
    /// the enabled flag with a selected step.
    /// </summary>
    public CultureText RoundingExample =>
        SelectedRoundingStep is not { } step
            ? CultureText.Empty
            : new CultureText(provider => CashRounding.Example(
                step.Step, SelectedRoundingDirection.Direction, MainSymbol, provider));

    // The working main currency's symbol for the example, else the saved one.
    private string MainSymbol =>
        SelectedCurrency?.Symbol ?? _settingsStore.CurrencySymbol;

    public ObservableCollection<ExchangeRateRowViewModel> Rows { get; } = new();
    public ObservableCollection<CurrencyChoice> AvailableCurrencies { get; } = new();

    public CurrenciesSettingsViewModel(SettingsStore settingsStore, UserSessionStore session,
        UserQuery userQuery)
    {
        _settingsStore = settingsStore;
        _session = session;
        _mainCurrencyId = settingsStore.CurrencyId;
        AskExchangeRateDaily = settingsStore.AskExchangeRateDaily;

        Currencies = settingsStore.Currencies;
        // Backing fields are assigned directly, so no generated change callbacks run;
        // SetMainCurrency is instead called once the rows exist. First() throws if the store lists
        // no currencies.
        selectedCurrency = Currencies.Find(c => c.Id == settingsStore.CurrencyId)
            ?? Currencies.First();

        foreach (var (currency, rate) in settingsStore.ForeignCurrencies)
        {
            // Rows start with the saved symbol; SetMainCurrency below drops any row for the main
            // currency itself and re-stamps the symbol.
            AddRow(new ExchangeRateRowViewModel(currency, rate, settingsStore.CurrencySymbol));
        }
        SetMainCurrency(selectedCurrency);

        cashRoundingEnabled = settingsStore.CashRoundingEnabled;
        selectedRoundingStep = RoundingSteps.FirstOrDefault(
            choice => choice.Step == settingsStore.CashRoundingStep);
        // First() throws if the stored direction is not one of the three listed choices.
        selectedRoundingDirection = RoundingDirections.First(
            choice => choice.Direction == settingsStore.CashRoundingDirection);

        RefreshAvailable();

        ExchangeRateUsers.ShowAsync(Rows.ToList(), session, userQuery);
    }

    partial void OnSelectedCurrencyChanged(Currency value)
    {
        // Guards against a null value pushed by the binding, even though the type is declared
        // non-nullable.
        if (value != null) SetMainCurrency(value);
    }

    partial void OnCashRoundingEnabledChanged(bool value) => RaiseErrorsChanged();

    partial void OnSelectedRoundingStepChanged(RoundingStepChoice? value) => RaiseErrorsChanged();

    // The rate row for the new main currency is dropped, and the remaining rows
    // take the new main symbol.
    private void SetMainCurrency(Currency main)
    {
        // For example, switching the main currency from id 1 to id 2 while a row for id 2 exists
        // removes that row, so its rate is not saved by ApplyTo.
        _mainCurrencyId = main.Id;
        var duplicate = Rows.FirstOrDefault(r => r.CurrencyId == main.Id);
        if (duplicate is not null)
        {
            // Unsubscribing keeps the removed row's later edits from raising error changes.
            duplicate.Changed -= OnRowChanged;
            Rows.Remove(duplicate);
        }
        foreach (var row in Rows) row.MainSymbol = main.Symbol;

        RefreshAvailable();
        OnPropertyChanged(nameof(RoundingExample));
        RaiseErrorsChanged();
    }

    [RelayCommand]
    private void AddCurrency(CurrencyChoice? choice)
    {
        // Ignores a null choice and a currency already present in Rows, so each currency has at
        // most one row.
        if (choice is null || Rows.Any(r => r.CurrencyId == choice.Currency.Id)) return;

        var row = new ExchangeRateRowViewModel(choice.Currency, original: null,
            CurrentMainSymbol()) { NeedsFocus = true };
        AddRow(row);
        RefreshAvailable();
        RaiseErrorsChanged();
    }

    [RelayCommand]
    private void RemoveRow(ExchangeRateRowViewModel? row)
    {
        if (row is null) return;
        row.Changed -= OnRowChanged;
        Rows.Remove(row);
        RefreshAvailable();
        RaiseErrorsChanged();
    }

    /// <summary>
    /// SetMainCurrency gives every row the same symbol, so the first row is representative; with no
    /// rows, the symbol is looked up by _mainCurrencyId, then falls back to the saved symbol.
    /// </summary>
    private string CurrentMainSymbol() =>
        Rows.Count > 0
            ? Rows[0].MainSymbol
            : _settingsStore.Currencies.Find(c => c.Id == _mainCurrencyId)?.Symbol
              ?? _settingsStore.CurrencySymbol;

    private void AddRow(ExchangeRateRowViewModel row)
    {
        row.Changed += OnRowChanged;
        Rows.Add(row);
    }

    private void OnRowChanged() => RaiseErrorsChanged();

    /// <summary>
    /// Rebuilds the list from scratch from the main id and the current row currency ids, then
    /// notifies HasAvailableCurrencies because that property is computed from the count.
    /// </summary>
    private void RefreshAvailable()
    {
        AvailableCurrencies.Clear();
        foreach (var info in OtherCurrenciesForm.Available(_mainCurrencyId,
            Rows.Select(r => r.CurrencyId)))
        {
            AvailableCurrencies.Add(new CurrencyChoice(info));
        }
        OnPropertyChanged(nameof(HasAvailableCurrencies));
    }

    /// <summary>
    /// On Continue/Finish. Also writes the cash rounding settings.
    /// </summary>
    public void ApplyTo(Stores.Settings settings)
    {
        settings.CurrencyId = SelectedCurrency.Id;
        // Only rows with a rate are passed on, so a row left blank is dropped; the existing list,
        // main id, UTC time and acting user id go to Save alongside them.
        settings.OtherCurrencies = OtherCurrenciesForm.Save(_settingsStore.OtherCurrencies,
            Rows.Where(r => r.Rate.HasValue).Select(r => (r.CurrencyId, r.Rate!.Value)),
            _mainCurrencyId, DateTime.UtcNow, _session.ActingUserId).ToList();
        settings.AskExchangeRateDaily = AskExchangeRateDaily;
        settings.CashRoundingEnabled = CashRoundingEnabled;
        // Null when no step is selected; the step and direction are written whether or not
        // rounding is enabled.
        settings.CashRoundingStep = SelectedRoundingStep?.Step;
        settings.CashRoundingDirection = SelectedRoundingDirection.Direction;
    }

    /// <summary>
    /// This is computed and not observable, so RaiseErrorsChanged raises its property change
    /// explicitly.
    /// </summary>
    public bool HasErrors => Rows.Any(r => r.HasError) || HasRoundingStepError;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// Only an object-level query, with a null or empty name, gets messages. For example, two
    /// invalid rows plus rounding enabled with no step give three messages; any named property gets
    /// none.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName) =>
        string.IsNullOrEmpty(propertyName)
            ? Rows.Where(r => r.HasError).Select(r => r.RateError)
                .Concat(HasRoundingStepError ? new[] { RoundingStepMissing }
                    : Array.Empty<string>()).ToList()
            : Array.Empty<string>();

    private void RaiseErrorsChanged()
    {
        OnPropertyChanged(nameof(HasErrors));
        // The null property name marks an object-level change, matching the only query GetErrors
        // answers.
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(null));
    }
}
