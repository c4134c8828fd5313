using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Models;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.CashRegister;

public record CashSessionOpeningResult(decimal OpeningAmount, string Note, IReadOnlyList<WeldeRia.Domain.Cash.CurrencyOpening>? Currencies = null);
public record CashMovementResult(CashMovementType MovementType, decimal Amount, string Reason, string? CurrencyCode = null);
public record CashSessionClosingResult(decimal CountedAmount, decimal ExpectedAmount, string Note, IReadOnlyList<WeldeRia.Domain.Cash.CurrencyCount>? Currencies = null);

// El diálogo expone AvailableCash (efectivo en caja) en lugar del total
// esperado: en efectivo por pago este difiere del ExpectedAmount y usarlo
// permitiría retirar dinero que no está en caja. Valida contra esa cifra al
// retirar.
public partial class CashMovementDialogViewModel : ObservableValidator
{
    private readonly string _mainSymbol;
    private IReadOnlyDictionary<string, decimal> _foreignAvailable = new Dictionary<string, decimal>();

    public CashMovementType MovementType { get; set; }

    // Efectivo en caja calculado por el servicio — principal unicamente.
    public decimal AvailableCash { get; set; }

    // La moneda del movimiento es la que el usuario selecciona (junto al
    // monto); el servicio se la pasa al registrar en lugar de asumir siempre
    // la principal.
    public string Currency => SelectedCurrency?.Currency ?? _mainSymbol;

    // Efectivo en caja por moneda extranjera; arranca vacío. Amplía
    // CurrencyOptions con las monedas extranjeras que aún no están en la
    // lista en cuanto entra.
    public IReadOnlyDictionary<string, decimal> ForeignAvailable
    {
        get => _foreignAvailable;
        set
        {
            _foreignAvailable = value;
            // Only codes not already offered are appended, in the dictionary's key order. Existing
            // options stay, so assigning an empty dictionary leaves the list unchanged.
            CurrencyOptions = [.. CurrencyOptions, .. value.Keys
                .Where(code => CurrencyOptions.All(c => c.CurrencyCode != code))
                .Select(code => new CurrencyAmountItem(code, _mainSymbol, opening: false))];
            OnPropertyChanged(nameof(CurrencyOptions));
            OnPropertyChanged(nameof(ShowsCurrencies));
            OnPropertyChanged(nameof(SelectedAvailableCash));
        }
    }

    private decimal MainAvailable => AvailableCash;

    /// <summary>
    /// A null code means the main currency. A foreign code missing from ForeignAvailable yields 0,
    /// so any withdrawal in it fails validation.
    /// </summary>
    public decimal SelectedAvailableCash =>
        SelectedCurrency?.CurrencyCode is not { } code
            ? MainAvailable
            : (ForeignAvailable.TryGetValue(code, out var foreign)
                ? foreign
                : 0m);

    public IReadOnlyList<CurrencyAmountItem> CurrencyOptions { get; private set; }
    public bool ShowsCurrencies => CurrencyOptions.Count > 1;
    public bool IsWithdrawal => MovementType == CashMovementType.CashOut;
    public string Title => IsWithdrawal ? "Retiro de efectivo" : "Ingreso de efectivo";
    public string AmountHint => IsWithdrawal ? "Monto a retirar" : "Monto a ingresar";

    [ObservableProperty] private CurrencyAmountItem? selectedCurrency;

    /// <summary>
    /// Range rejects zero and negatives for both movement types. ValidateAmount adds the cash
    /// limit, which applies only to withdrawals.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(RegisterMovementCommand))]
    [Range(0.01, double.MaxValue, ErrorMessage = "El monto debe ser mayor a cero")]
    [CustomValidation(typeof(CashMovementDialogViewModel), nameof(ValidateAmount))]
    private decimal amount;

    [ObservableProperty, NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(RegisterMovementCommand))]
    [MaxLength(30, ErrorMessage = "Máximo 30 carácteres")]
    private string? reason;

    public CashMovementDialogViewModel(SettingsStore settingsStore)
    {
        _mainSymbol = settingsStore.CurrencySymbol;
        // The main currency is always first, followed by the configured foreign currencies.
        CurrencyOptions =
        [
            new CurrencyAmountItem(null, _mainSymbol, opening: false),
            .. settingsStore.ForeignCurrencies.Select(c => new CurrencyAmountItem(c.Item1.Code, _mainSymbol, opening: false))
        ];
        // The first option has a null code, which stands for the main currency throughout this
        // dialog. Assigned to the backing field so the untouched amount 0 is not validated.
        selectedCurrency = CurrencyOptions[0];
    }

    public static ValidationResult? ValidateAmount(decimal amount, ValidationContext context)
    {
        var vm = (CashMovementDialogViewModel)context.ObjectInstance;
        // Deposits are never capped. For a withdrawal with 150 available, 150 passes and 150.01
        // fails.
        if (!vm.IsWithdrawal || amount <= vm.SelectedAvailableCash)
            return ValidationResult.Success;
        return new ValidationResult("No puedes retirar más efectivo del que hay en caja");
    }

    [RelayCommand(CanExecute = nameof(CanRegisterMovement))]
    private void RegisterMovement()
    {
        // The flag is set before the dialog closes, so CanRegisterMovement turns false and a
        // second click cannot close it with another result.
        _registerPressed = true;
        DialogHost.Close("RootDialog", new CashMovementResult(MovementType, Amount, Reason!, SelectedCurrency?.CurrencyCode));
    }

    /// <summary>
    /// Amount &gt; 0 is checked along with HasErrors because an untouched Amount of 0 has not been
    /// validated yet and would show no error.
    /// </summary>
    private bool CanRegisterMovement() => !_registerPressed && !HasErrors && Amount > 0;

    partial void OnSelectedCurrencyChanged(CurrencyAmountItem? value)
    {
        // El límite de retiro se acota a la moneda elegida: re-evalúa Amount
        // con la nueva moneda, en lugar de dejarlo para al primer intento de
        // registrar.
        OnPropertyChanged(nameof(Currency));
        OnPropertyChanged(nameof(SelectedAvailableCash));
        // Switching currency changes SelectedAvailableCash, so an amount valid in one currency may
        // now exceed the cash in another.
        ValidateProperty(Amount, nameof(Amount));
        RegisterMovementCommand.NotifyCanExecuteChanged();
    }

    private bool _registerPressed;
}

public class ShiftOperationItem
{
    public required DateTime OccurredAtLocal { get; init; }
    public required string KindLabel { get; init; }
    public required string MethodLabel { get; init; }
    public string? MainSymbol { get; init; }
    public WeldeRia.WPF.Converters.CultureText AmountText => new(provider =>
    {
        // Rows without an amount, for example those that move no cash, show a dash.
        if (SignedAmount is not { } amount) return "—";
        // The row's own currency code wins, then the row's main symbol, then the display service's
        // symbol.
        var symbol = CurrencyCode ?? MainSymbol ?? Services.MoneyDisplayService.MainSymbol;
        var text = amount.ToString("N2", provider);
        // With a symbol, the sign goes before it: -12.5 with "USD" gives "-USD 12.50" (group
        // separators depend on the provider). Without a symbol, the plain N2 text keeps its own
        // sign.
        return string.IsNullOrEmpty(symbol)
            ? text
            : (amount < 0 ? "-" : "") + symbol + " " + Math.Abs(amount).ToString("N2", provider);
    });
    public string? CurrencyCode { get; init; }
    public decimal? ExchangeRate { get; init; }
    // Culture-neutral pieces of the detail line; translated when rendered.
    public string Detail { get; init; } = string.Empty;
    public WeldeRia.WPF.Converters.CultureText DetailNotesText { get; init; } = WeldeRia.WPF.Converters.CultureText.Empty;
    /// <summary>
    /// Uses the invariant culture, so it is meant for checks like HasDetailNotes rather than for
    /// display.
    /// </summary>
    public string DetailNotes => DetailNotesText.Write(System.Globalization.CultureInfo.InvariantCulture);
    public bool HasDetailNotes => DetailNotes.Length > 0;
    public string FullDetail => FullDetailIn(System.Globalization.CultureInfo.InvariantCulture);
    public string FullDetailIn(IFormatProvider provider)
    {
        var notes = DetailNotesText.Write(provider);
        // The " · " separator is added only when both parts are non-empty, so there is never a
        // leading or trailing separator.
        if (notes.Length == 0) return Detail;
        return Detail.Length == 0 ? notes : Detail + " · " + notes;
    }
    public string UserName { get; init; } = string.Empty;
    public string AuthorizedText { get; init; } = string.Empty;
    public bool HasAuthorizedText => AuthorizedText.Length > 0;
    /// <summary>
    /// The authorization text is appended only when present. Otherwise the line is just the user
    /// name.
    /// </summary>
    public string UserLine => HasAuthorizedText ? $"{UserName} · {AuthorizedText}" : UserName;
    public bool MovesCash { get; init; }
    public decimal? SignedAmount { get; init; }
}
