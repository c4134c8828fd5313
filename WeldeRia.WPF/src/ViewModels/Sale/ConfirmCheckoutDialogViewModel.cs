/*
 * Runs the checkout dialog. It takes the cart total, lets the cashier choose cash, card, transfer,
 * credit or a mixed split, and recomputes change, missing amount, cash rounding and
 * foreign-currency figures through Recalculate whenever an input changes. ResolvePayment turns the
 * form into one CheckoutPaymentResult, which feeds both the displayed figures and whether the
 * confirm command can run. ConfirmCheckout works inside one database transaction: it re-checks the
 * open cash session, the catalogue, the stock and the total, then writes the sale, its payments,
 * inventory movements and customer debt. The ticket, cash drawer and printing are handled only
 * after the commit. When change must be handed back, the dialog stays open on the change and
 * collects keystrokes for the next sale until it is closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Converters;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Printing;
using WeldeRia.WPF.Stores;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Customers;
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.EntityFramework.Queries.Sale;

namespace WeldeRia.WPF.ViewModels.Sale;

public partial class ConfirmCheckoutDialogViewModel : ObservableValidator
{
    /// <summary>
    /// Credit needs a named customer, so it is hidden for the general customer; MixedInput also
    /// sends zero credit in that case, whatever the field holds.
    /// </summary>
    public bool IsCreditRadioVisible => !_cart.IsGeneralCustomer;

    /// <summary>
    /// Empty both for the general customer and when no customer object is set.
    /// </summary>
    public string SelectedCustomerName => _cart.IsGeneralCustomer ? string.Empty : _cart.SelectedCustomer?.CustomerName ?? string.Empty;

    /// <summary>
    /// Set to false as soon as ConfirmCheckout starts, so the form is no longer shown while the
    /// sale is saved.
    /// </summary>
    [ObservableProperty]
    private bool isInForm = true;

    /// <summary>
    /// True while ConfirmCheckout saves the sale; it hides the close button during that time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCloseVisible))]
    private bool isLoading = false;

    /// <summary>
    /// Set in ConfirmCheckout's finally block when the committed payment has change to hand back;
    /// TypeOverChange and CloseChange only act while this is true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCloseVisible))]
    private bool isChangeShown = false;

    /// <summary>
    /// Filled by CloseChange with the trimmed text typed over the change screen; stays null when
    /// nothing but spaces was typed.
    /// </summary>
    public string? TypedForNextSale { get; private set; }
    /// <summary>
    /// True only when the dialog was closed through StartNextSale and something was typed.
    /// </summary>
    public bool LooksUpTypedForNextSale { get; private set; }
    /// <summary>
    /// The close button is hidden while saving and while the change is shown, so the change screen
    /// is left through NewSale or StartNextSale.
    /// </summary>
    public bool IsCloseVisible => !IsLoading && !IsChangeShown;
    /// <summary>
    /// Only the cash method shows the received-amount controls.
    /// </summary>
    public bool AreCashControlsVisible => IsCashPayment;
    /// <summary>
    /// Card and transfer are the two methods that carry a reference.
    /// </summary>
    public bool IsReferenceVisible => IsCardPayment || IsTransferPayment;

    /// <summary>True when at least one foreign currency is configured.</summary>
    public bool ShowsCurrencies => _foreignCurrencies.Count > 0;

    /// <summary>
    /// Set by ShowFinished when ChangeFigures returns more than one figure, that is, when change is
    /// split over two currencies.
    /// </summary>
    [ObservableProperty]
    private bool hasFinishedSecondChange;

    /// <summary>
    /// Built after commit from the sale number. It is queued as a snackbar when there is no change
    /// to show.
    /// </summary>
    [ObservableProperty]
    private string finishedMessage = string.Empty;

    /// <summary>
    /// Filled by ShowFinished from the first change figure, for the screen shown after the sale is
    /// saved.
    /// </summary>
    [ObservableProperty]
    private CultureText finishedChangeText = CultureText.Empty;

    /// <summary>
    /// Stays CultureText.Empty unless HasFinishedSecondChange is true.
    /// </summary>
    [ObservableProperty]
    private CultureText finishedSecondChangeText = CultureText.Empty;

    /// <summary>
    /// Formatting is deferred: the lambda stored by ShowFinished receives the format provider when
    /// the text is read.
    /// </summary>
    [ObservableProperty]
    private CultureText finishedCashReceivedText = CultureText.Empty;

    /// <summary>What the cashier has typed so far while looking at the change.</summary>
    private readonly System.Text.StringBuilder _typedOverChange = new();

    /// <summary>
    /// Decides in ConfirmCheckout's finally block whether the dialog stays open on the change or
    /// closes at once.
    /// </summary>
    private bool _finishedHasChange;
    /// <summary>
    /// Once set, CloseChange does nothing more and TypeOverChange stops collecting text, so the
    /// typed text is read exactly once.
    /// </summary>
    private bool _changeClosed;

    /// <summary>
    /// Cash is the default method. GetStringPaymentMethod reads these four flags in the order cash,
    /// transfer, card, and credit is the fallback.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AreCashControlsVisible))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCheckoutCommand))]
    private bool isCashPayment = true;

    /// <summary>
    /// Changing any method flag runs SuggestAgain and re-evaluates whether ConfirmCheckout can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReferenceVisible))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCheckoutCommand))]
    private bool isTransferPayment = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReferenceVisible))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCheckoutCommand))]
    private bool isCardPayment = false;

    /// <summary>
    /// Credit has no flag check of its own in GetStringPaymentMethod; it is what is left when the
    /// other three are false.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCheckoutCommand))]
    private bool isCreditPayment = false;

    /// <summary>
    /// Built once in the constructor from the settings. Each setting pair gives the code from its
    /// first item and the rate from its second.
    /// </summary>
    private readonly IReadOnlyList<ForeignCurrency> _foreignCurrencies;
    /// <summary>
    /// Read once from the settings and used by every figure this form formats in the main currency.
    /// </summary>
    private readonly string _mainSymbol;

    /// <summary>
    /// Replaced by BuildChips each time TotalSalePrice is set, because each chip's asked amount
    /// depends on the total.
    /// </summary>
    public IReadOnlyList<CheckoutChipItem> CurrencyChips { get; private set; } = Array.Empty<CheckoutChipItem>();

    /// <summary>The chip the cashier has chosen to charge in, if any.</summary>
    [ObservableProperty]
    private CheckoutChipItem? selectedChip;

    /// <summary>
    /// Worth in the main currency of cash received in the chip's currency. Recalculate updates it
    /// only for a cash payment with a chip charged.
    /// </summary>
    [ObservableProperty]
    private CultureText receivedWorthText = CultureText.Empty;

    /// <summary>
    /// Starts at CurrencyOptions[0] once the constructor runs; IsCardForeign treats that first
    /// option as the main currency, since it has no Currency.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCardForeign))]
    private CheckoutCurrencyOption selectedCardCurrency = null!;

    /// <summary>
    /// Changing it runs SuggestAgain, like the card currency does.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTransferForeign))]
    private CheckoutCurrencyOption selectedTransferCurrency = null!;

    /// <summary>Whether the card is charged in a foreign currency (the main currency's option has none).</summary>
    public bool IsCardForeign => SelectedCardCurrency?.Currency is not null;

    /// <summary>Whether the transfer is charged in a foreign currency (the main currency's option has none).</summary>
    public bool IsTransferForeign => SelectedTransferCurrency?.Currency is not null;

    /// <summary>
    /// Share of the ticket covered by card in a mixed payment, in the main currency; it is zero
    /// outside mixed payments.
    /// </summary>
    [ObservableProperty]
    private CultureText cardCoveredText = CultureText.Empty;

    /// <summary>
    /// Same as the card figure, for the transfer part of a mixed payment.
    /// </summary>
    [ObservableProperty]
    private CultureText transferCoveredText = CultureText.Empty;

    /// <summary>How the change is to be given back.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangeSplit))]
    [NotifyPropertyChangedFor(nameof(ShowsChangeOption))]
    [NotifyPropertyChangedFor(nameof(ChangeOtherCode))]
    private ChangeOption selectedChangeCurrency = null!;

    /// <summary>Whether the change should offer that choice at all.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangeSplit))]
    [NotifyPropertyChangedFor(nameof(ShowsChangeOption))]
    private bool isChangeCurrencyOffered = false;

    /// <summary>What is given back in the currency other than the ticket's.</summary>
    [ObservableProperty]
    private decimal changeOther = 0;

    /// <summary>
    /// Whether the cashier has typed in it. Until they do, what is given back in
    /// the other currency is worked out for them, and is worked out again whenever
    /// anything behind it changes.
    /// </summary>
    private bool _changeOtherTyped;

    /// <summary>Whether a figure is being put into it by the form, not by the cashier.</summary>
    private bool _suggestingChangeOther;

    /// <summary>
    /// Null until the constructor assigns it, and Recalculate uses that null to skip work. Set it
    /// before any setter that triggers Recalculate.
    /// </summary>
    public IReadOnlyList<CheckoutCurrencyOption> CurrencyOptions { get; } = null!;

    /// <summary>
    /// Built in the constructor from the foreign currencies; the constructor picks a non-split
    /// entry from it as the starting change choice.
    /// </summary>
    public IReadOnlyList<ChangeOption> ChangeOptions { get; private set; } = Array.Empty<ChangeOption>();

    /// <summary>Whether part of the change is given back in another currency.</summary>
    public bool IsChangeSplit => IsChangeCurrencyOffered && (SelectedChangeCurrency?.Split ?? false);

    /// <summary>
    /// The change currency choice is offered only where change applies at all.
    /// </summary>
    public bool ShowsChangeOption => IsChangeCurrencyOffered && IsChangeVisible;

    /// <summary>
    /// The code of the currency the change is given back in beside the main one, or empty.
    /// </summary>
    public string ChangeOtherCode => SelectedChangeCurrency?.Currency?.Code ?? string.Empty;

    /// <summary>
    /// Non-empty only when the payment reports ChangeOverLimit together with a currency code for
    /// the limit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChangeProblem))]
    private CultureText changeProblemText = CultureText.Empty;

    /// <summary>
    /// Compares by reference, so any other text must be a new CultureText instance and never the
    /// shared Empty one.
    /// </summary>
    public bool HasChangeProblem => !ReferenceEquals(ChangeProblemText, CultureText.Empty);

    [ObservableProperty]
    private CultureText changeText = CultureText.Empty;

    /// <summary>
    /// Worth of ChangeOther in the main currency, using the rate of the chosen change currency.
    /// </summary>
    [ObservableProperty]
    private CultureText changeOtherWorthText = CultureText.Empty;

    /// <summary>
    /// Depends on ChangeOther, which has no notify attribute for it, so Recalculate raises this
    /// property by hand.
    /// </summary>
    public bool IsChangeOtherWorthVisible => IsChangeSplit && ChangeOther > 0;

    /// <summary>
    /// Difference between the rounded amount due and the total. Recalculate keeps it at zero for
    /// single card, transfer or credit payments.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    [NotifyPropertyChangedFor(nameof(IsRoundingVisible))]
    [NotifyPropertyChangedFor(nameof(RoundingText))]
    private decimal cashRounding = 0;

    /// <summary>Shown only when the amount due was rounded.</summary>
    public bool IsRoundingVisible => CashRounding != 0;

    /// <summary>The total before rounding, shown under what was charged.</summary>
    public CultureText UnroundedTotalText => Money(new CheckoutFigure(TotalSalePrice, null));

    /// <summary>
    /// Copies the rounding and symbol into locals, so the text keeps the figures that held when it
    /// was read.
    /// </summary>
    public CultureText RoundingText
    {
        get { var rounding = CashRounding; var symbol = _mainSymbol; return new CultureText(provider => "Redondeo " + Domain.Sales.CashRounding.Signed(rounding, provider, symbol)); }
    }

    /// <summary>
    /// Shown only while a chip is actually charged, which also requires the chips to be visible.
    /// </summary>
    public bool IsChargedAskedVisible => ChargedChip is not null;

    /// <summary>
    /// The amount asked in the chip's own currency, formatted with that currency's code.
    /// </summary>
    public CultureText ChargedAskedText
    { get { var chip = ChargedChip; if (chip is null) return CultureText.Empty; return new CultureText(provider => ForeignMoney.ForeignText(chip.Code, chip.Chip.Asked, provider)); } }

    /// <summary>
    /// Rebuilt at the end of every Recalculate from Missing.
    /// </summary>
    [ObservableProperty]
    private CultureText missingText = CultureText.Empty;

    /// <summary>
    /// Switching to or from mixed runs SuggestAgain and changes how ResolvePayment builds the
    /// payment.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCheckoutCommand))]
    private bool isMixedPayment = false;

    [ObservableProperty]
    private string reference = string.Empty;

    /// <summary>
    /// Each mixed amount runs SuggestAgain, so a typed change-in-other figure is dropped whenever a
    /// part of the split changes.
    /// </summary>
    [ObservableProperty]
    private decimal mixedCashReceived = 0;

    [ObservableProperty]
    private decimal mixedCard = 0;

    [ObservableProperty]
    private decimal mixedTransfer = 0;

    /// <summary>
    /// Ignored by MixedInput when the customer is the general one.
    /// </summary>
    [ObservableProperty]
    private decimal mixedCredit = 0;

    [ObservableProperty]
    private string mixedCardReference = string.Empty;

    [ObservableProperty]
    private string mixedTransferReference = string.Empty;

    /// <summary>
    /// Set from the payment only in mixed mode and forced to zero otherwise; it drives
    /// IsMissingVisible and IsChangeVisible.
    /// </summary>
    [ObservableProperty]
    private decimal missing = 0;

    /// <summary>
    /// A shortfall is only shown for mixed payments, since a single payment blocks the confirm
    /// command instead.
    /// </summary>
    public bool IsMissingVisible => IsMixedPayment && Missing > 0;

    /// <summary>Whether change applies: en efectivo, o una mezcla cubierta.</summary>
    public bool IsChangeVisible => IsCashPayment || (IsMixedPayment && Missing == 0 && !IsNonCashOverTotal);

    /// <summary>
    /// Set when a mixed payment's non-cash parts exceed the total. It hides the change, since no
    /// change is given from card or transfer.
    /// </summary>
    [ObservableProperty]
    private bool isNonCashOverTotal = false;

    /// <summary>The total in the main currency, with the cash rounding applied.</summary>
    public CultureText TotalText => Money(new CheckoutFigure(TotalSalePrice + CashRounding, null));

    /// <summary>
    /// Depends on the mixed flag, the method and the number of chips; Recalculate raises its change
    /// notice by hand.
    /// </summary>
    public bool AreChipsVisible => CheckoutCurrencies.ShowsChips(IsMixedPayment, GetStringPaymentMethod(), CurrencyChips.Count);

    /// <summary>The chip the amount is entered in and the change is given in; null in the main currency.</summary>
    private CheckoutChipItem? ChargedChip
    {
        // A chip counts only while chips are visible. Switching to a method without chips falls
        // back to the main currency without clearing SelectedChip, and switching back restores it.
        get
        {
            if (!AreChipsVisible)
                return null;
            return SelectedChip;
        }
    }

    /// <summary>
    /// Shows the exchange-rate line only while charging in a chip.
    /// </summary>
    public bool IsRateEquationVisible => ChargedChip is not null;

    /// <summary>
    /// Builds the label from the chip's code and rate against the main symbol when the text is
    /// formatted.
    /// </summary>
    public CultureText RateEquationText
    {
        get
        {
            // Read once, so both the null check and the lambda use the same chip.
            var chip = ChargedChip;
            if (chip is null) return CultureText.Empty;
            return new CultureText(provider => ForeignMoney.RateLabel(chip.Code, chip.Currency.Rate, _mainSymbol, provider));
        }
    }

    /// <summary>
    /// A null code asks CheckoutCurrencies for the hint in the main currency.
    /// </summary>
    public string AmountReceivedHint => CheckoutCurrencies.ReceivedHint(ChargedChip?.Code);

    /// <summary>
    /// The received worth only makes sense for cash handed over in a foreign currency.
    /// </summary>
    public bool IsReceivedWorthVisible => IsCashPayment && ChargedChip is not null;

    /// <summary>
    /// One row for each foreign currency the cash may be received in.
    /// </summary>
    public IReadOnlyList<ForeignCashRow> ForeignCashRows { get; }

    /// <summary>The first foreign-currency row displayed inline, or null when none are configured.</summary>
    public ForeignCashRow? FirstForeignCash => ForeignCashRows.Count > 0 ? ForeignCashRows[0] : null;
    /// <summary>True when at least one foreign currency is configured.</summary>
    public bool HasForeignCash => ForeignCashRows.Count > 0;

    /// <summary>Remaining foreign currencies (from index 1) grouped into pairs for 2-column rows.</summary>
    public IReadOnlyList<ForeignCashPair> MoreForeignCash { get; }
    /// <summary>
    /// With one foreign currency there are no extra pairs, because the first row is shown inline.
    /// </summary>
    public bool HasMoreForeignCash => MoreForeignCash.Count > 0;

    /// <summary>
    /// The total that the whole form is worked out from.
    /// </summary>
    public decimal TotalSalePrice
    {
        get => _totalSalePrice;
        // No equality check: even setting the same value rebuilds the chips and recalculates.
        set
        {
            // The chips are rebuilt before Recalculate, so the recalculation sees chips priced for
            // the new total.
            _totalSalePrice = value;
            BuildChips();
            OnPropertyChanged();
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(UnroundedTotalText));
            // Runs last, after the total and chip notices, so every figure depends on the new
            // total.
            Recalculate();
        }
    }
    /// <summary>
    /// Zero until the caller sets TotalSalePrice; the chips and figures for it are built only then.
    /// </summary>
    private decimal _totalSalePrice = 0;

    /// <summary>
    /// Validated on every set: Range rejects zero or less, and ValidateAmountReceived rejects less
    /// than the amount due. HasErrors then blocks the confirm command for cash.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCheckoutCommand))]
    [Range(0.01, double.MaxValue, ErrorMessage = "El monto recibido debe ser mayor a cero.")]
    [CustomValidation(typeof(ConfirmCheckoutDialogViewModel), nameof(ValidateAmountReceived))]
    private decimal amountReceived = 0;

    /// <summary>
    /// Main-currency change, written only by Recalculate.
    /// </summary>
    [ObservableProperty]
    private decimal change = 0;

    /// <summary>
    /// The amount due is the chip's asked amount when charging in a foreign currency, otherwise the
    /// rounded due when rounding is configured, otherwise the total. In the main currency the exact
    /// unrounded total is also accepted. Example with no rounding and a total of 100: 99.99 fails
    /// and 100 passes.
    /// </summary>
    public static ValidationResult? ValidateAmountReceived(decimal amount, ValidationContext context)
    {
        // Validation context is always this view model, since the attribute sits on its own field.
        var vm = (ConfirmCheckoutDialogViewModel)context.ObjectInstance;
        var due = vm.ChargedChip?.Chip.Asked ?? vm._rounding?.Due(vm.TotalSalePrice) ?? vm.TotalSalePrice;
        if (amount >= due || (vm.ChargedChip is null && amount == vm.TotalSalePrice))
        {
            return ValidationResult.Success;
        }

        return new ValidationResult("El monto no puede ser menor al total a cobrar");
    }

    /// <summary>
    /// The cart is read while checking out and cleared only after a successful commit.
    /// </summary>
    private readonly SaleCartStore _cart;
    /// <summary>
    /// Each checkout and each post-commit ticket query creates its own context from this factory.
    /// </summary>
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;
    private readonly SettingsStore _settingsStore;
    private readonly LicenseStore _licenseStore;
    private readonly ThermalPrinterService _thermalPrinterService;
    private readonly SnackbarMessageQueue _notifications;
    private readonly ILogger<ConfirmCheckoutDialogViewModel> _logger;
    private readonly UserSessionStore _session;
    private readonly CashDrawerService _drawer;
    /// <summary>
    /// Null means no cash rounding is applied; it is passed as is to CheckoutPayment and the
    /// validation.
    /// </summary>
    private readonly CashRounding? _rounding;

    /// <summary>
    /// Order matters here. CurrencyOptions must exist before the card and transfer currencies are
    /// set, because those setters run Recalculate. Those early runs see no rounding and no change
    /// options yet; the final SelectedChangeCurrency assignment recomputes with everything in
    /// place.
    /// </summary>
    public ConfirmCheckoutDialogViewModel(
        SaleCartStore cart,
        IDbContextFactory<ZenravanDbContext> contextFactory,
        SettingsStore settingsStore,
        LicenseStore licenseStore,
        ThermalPrinterService thermalPrinterService,
        SnackbarMessageQueue notifications,
        ILogger<ConfirmCheckoutDialogViewModel> logger,
        UserSessionStore session,
        CashDrawerService drawer)
    {
        _session = session;
        _drawer = drawer;
        _cart = cart;
        _contextFactory = contextFactory;
        _settingsStore = settingsStore;
        _licenseStore = licenseStore;
        _thermalPrinterService = thermalPrinterService;
        _notifications = notifications;
        _logger = logger;
        // Cached so formatted figures keep one symbol for the life of the dialog.
        _mainSymbol = settingsStore.CurrencySymbol;
        _foreignCurrencies = settingsStore.ForeignCurrencies
            .Select(pair => new ForeignCurrency(pair.Item1.Code, pair.Item2.Rate))
            .ToList();
        // Each row is handed Recalculate, so the form can be recomputed from a row.
        ForeignCashRows = _foreignCurrencies
            .Select(currency => new ForeignCashRow(currency, Recalculate))
            .ToList();
        // The first row is shown inline and the rest are paired for two columns. With four
        // currencies, rows 2 and 3 form one pair and row 4 pairs with null.
        MoreForeignCash = ForeignCashRows.Skip(1).Chunk(2)
            .Select(pair => new ForeignCashPair(pair[0], pair.Length > 1 ? pair[1] : null)).ToList();
        CurrencyOptions = CheckoutCurrencies.Options(_mainSymbol, _foreignCurrencies);
        // Both start on the first option, which IsCardForeign and IsTransferForeign read as the
        // main currency.
        SelectedCardCurrency = CurrencyOptions[0];
        SelectedTransferCurrency = CurrencyOptions[0];
        // Assigned after the card and transfer currencies, so the Recalculate runs they trigger
        // work without rounding; the later change currency assignment recomputes with it.
        _rounding = settingsStore.CashRounding;
        ChangeOptions = CheckoutCurrencies.ChangeOptions(_foreignCurrencies.ToList());
        // Setting this runs SuggestAgain, and so Recalculate, while the constructor is still
        // running. It opens on the whole change in the currency chosen in Ajustes, or the main one.
        var changeCurrency = CheckoutCurrencies.DefaultChangeCurrency(settingsStore.ChangeCurrencyCode, _foreignCurrencies);
        // Needs a non-split option whose Currency equals the default; Enumerable.First throws when
        // none matches, which fails construction.
        SelectedChangeCurrency = ChangeOptions.First(option => !option.Split && option.Currency == changeCurrency);
    }

    /// <summary>
    /// Forgets any change-in-other figure the cashier typed, so Recalculate suggests it again from
    /// the new inputs.
    /// </summary>
    private void SuggestAgain()
    {
        _changeOtherTyped = false;
        Recalculate();
    }

    /// <summary>
    /// Any change to the method, currencies or amounts resets the typed change split, since the old
    /// figure may no longer fit.
    /// </summary>
    partial void OnIsCashPaymentChanged(bool value) => SuggestAgain();
    partial void OnIsTransferPaymentChanged(bool value) => SuggestAgain();
    partial void OnIsCardPaymentChanged(bool value) => SuggestAgain();
    partial void OnIsCreditPaymentChanged(bool value) => SuggestAgain();
    /// <summary>Charging in another currency starts from nothing, not what was typed.</summary>
    partial void OnSelectedChipChanged(CheckoutChipItem? value)
    {
        AmountReceived = 0;
        // Setting zero fails the Range check, so the error is cleared to avoid flagging the field
        // before the cashier types in the new currency.
        ClearErrors(nameof(AmountReceived));
        Recalculate();
    }
    partial void OnSelectedCardCurrencyChanged(CheckoutCurrencyOption value) => SuggestAgain();
    partial void OnSelectedTransferCurrencyChanged(CheckoutCurrencyOption value) => SuggestAgain();
    partial void OnSelectedChangeCurrencyChanged(ChangeOption value) => SuggestAgain();
    /// <summary>
    /// Called both for the form's own suggestions and for cashier input; the flag tells them apart.
    /// </summary>
    partial void OnChangeOtherChanged(decimal value)
    {
        // A suggestion written by Recalculate must not count as typed, or the form would stop
        // suggesting.
        if (_suggestingChangeOther) return;
        // From now on Recalculate keeps this figure and passes it to ChangeRequest.
        _changeOtherTyped = true;
        Recalculate();
    }
    partial void OnIsMixedPaymentChanged(bool value) => SuggestAgain();
    partial void OnMixedCashReceivedChanged(decimal value) => SuggestAgain();
    partial void OnMixedCardChanged(decimal value) => SuggestAgain();
    partial void OnMixedTransferChanged(decimal value) => SuggestAgain();
    partial void OnMixedCreditChanged(decimal value) => SuggestAgain();
    partial void OnAmountReceivedChanged(decimal value) => SuggestAgain();

    /// <summary>
    /// Every chip the total could be charged in; whatever was chosen before is set aside.
    /// </summary>
    private void BuildChips()
    {
        // The old items are unselected before they are replaced, so no stale item still reads as
        // selected.
        foreach (var chip in CurrencyChips)
        {
            chip.IsSelected = false;
        }
        CurrencyChips = CheckoutCurrencies.Chips(TotalSalePrice, _foreignCurrencies)
            .Select(chip => new CheckoutChipItem(chip, OnChipToggled)).ToList();
        OnPropertyChanged(nameof(CurrencyChips));
    }

    /// <summary>
    /// Only one chip is the one being charged in at a time; choosing another sets this
    /// one aside.
    /// </summary>
    private void OnChipToggled(CheckoutChipItem chip)
    {
        if (chip.IsSelected)
        {
            SelectedChip = chip;
            foreach (var other in CurrencyChips)
            {
                if (other != chip) other.IsSelected = false;
            }
        }
        else if (SelectedChip == chip)
        {
            SelectedChip = null;
        }
    }

    /// <summary>
    /// A figure in the main currency, shown with its symbol.
    /// </summary>
    private CultureText Money(CheckoutFigure figure)
    {
        // The symbol is read now and captured, and the provider is supplied when the text is
        // formatted.
        var symbol = ShownSymbol;
        return new CultureText(provider => figure.Text(symbol, provider));
    }

    private string ShownSymbol => _mainSymbol;

    /// <summary>
    /// Recalculates the change as the amount changes.
    /// </summary>
    private void Recalculate()
    {
        // During construction, the property setter may run before the constructor finishes.
        // In that case, CurrencyOptions is null and calculating change must be skipped.
        if (CurrencyOptions is null)
            return;

        var cardTicket = 0m;
        var transferTicket = 0m;

        // Set before the payment is resolved, because ChangeRequest inside ResolvePayment, and
        // IsChangeSplit below, read it.
        IsChangeCurrencyOffered = CheckoutCurrencies.OffersChangeCurrency(
            IsMixedPayment, GetStringPaymentMethod(), _foreignCurrencies.Count);
// Resolved once; every figure below comes from this single result so they agree with each other.
var payment = ResolvePayment();
// Rounding applies only to payments that include cash handling: mixed or cash.
var isMainPayment = IsMixedPayment || IsCashPayment;
        if (IsMixedPayment)
        {
            // Mixed payments always show their change and shortfall, even when the payment is not
            // yet valid.
            Change = payment.Change;
            Missing = payment.Missing;
            IsNonCashOverTotal = payment.Problem == CheckoutPaymentProblem.NonCashOverTotal;
            // Card and transfer shares are taken from the resolved parts by method name.
            cardTicket = CheckoutCurrencies.CoveredBy(payment, "Tarjeta");
            transferTicket = CheckoutCurrencies.CoveredBy(payment, "Transferencia");
            // Each foreign-cash row shows what its received amount is worth in the main currency.
            foreach (var row in ForeignCashRows)
            {
                row.WorthText = Money(new CheckoutFigure(
                    CheckoutCurrencies.ForeignCashWorth(payment, row.Currency, row.Received), null));
            }
        }
        else
        {
            // An invalid single payment, such as too little cash, shows zero change rather than a
            // negative figure.
            Change = payment.IsValid ? payment.Change : 0;
            Missing = 0;
            IsNonCashOverTotal = false;
            if (IsCashPayment)
            {
                // Only cash in a chip's currency needs its worth shown; otherwise
                // ReceivedWorthText keeps its last value.
                var chip = ChargedChip;
                if (chip is not null)
                    ReceivedWorthText = Money(new CheckoutFigure(
                        ForeignMoney.ReceivedWorth(AmountReceived, chip.Currency.Rate, TotalSalePrice), null));
            }
        }
        // Non-cash single payments show no rounding, matching the validation and the total.
        CashRounding = isMainPayment ? payment.CashRounding : 0;

        // Suggests the change in the other currency only until the cashier types one; the guard
        // flag keeps OnChangeOtherChanged from treating the suggestion as typed.
        if (IsChangeSplit && !_changeOtherTyped)
        {
            _suggestingChangeOther = true;
            ChangeOther = payment.IsValid ? payment.ForeignChange : 0;
            _suggestingChangeOther = false;
        }

        // Shown when the requested change split exceeds what can be given in that currency.
        ChangeProblemText = payment.Problem == CheckoutPaymentProblem.ChangeOverLimit
            && payment.ChangeMaxCode is { } change
                ? new CultureText(provider => ChangeSplit.TooMuch(change, payment.ChangeMax, provider))
                : CultureText.Empty;
        // When all change goes out in the foreign currency (main change 0, foreign change above
        // 0), that figure is shown with its code; otherwise the main-currency change is shown.
        ChangeText = payment.IsValid
            && payment.Change == 0
            && payment.ForeignChange > 0
            && payment.ForeignChangeCode is { } allIn
                ? new CultureText(provider => ForeignMoney.ForeignText(allIn, payment.ForeignChange, provider))
                : Money(new CheckoutFigure(Change, null));
// Only a split change shows what the other-currency part is worth in the main currency.
ChangeOtherWorthText = IsChangeSplit && SelectedChangeCurrency.Currency is { } changeCurrency
            ? Money(new CheckoutFigure(ForeignMoney.Worth(ChangeOther, changeCurrency.Rate), null))
            : CultureText.Empty;

        // The covered and missing texts are rebuilt on every pass, including zero figures.
        MissingText = Money(new CheckoutFigure(Missing, null));
        CardCoveredText = Money(new CheckoutFigure(cardTicket, null));
        TransferCoveredText = Money(new CheckoutFigure(transferTicket, null));
        // These properties have no backing field with notify attributes, so they are raised by
        // hand after every recalculation.
        OnPropertyChanged(nameof(IsChangeOtherWorthVisible));
        OnPropertyChanged(nameof(IsMissingVisible));
        OnPropertyChanged(nameof(IsChangeVisible));
        OnPropertyChanged(nameof(ShowsChangeOption));
        OnPropertyChanged(nameof(AreChipsVisible));
        OnPropertyChanged(nameof(IsRateEquationVisible));
        OnPropertyChanged(nameof(RateEquationText));
        OnPropertyChanged(nameof(AmountReceivedHint));
        OnPropertyChanged(nameof(IsReceivedWorthVisible));
        OnPropertyChanged(nameof(IsChargedAskedVisible));
        OnPropertyChanged(nameof(ChargedAskedText));
        // The validity of the confirm command depends on the freshly resolved payment.
        ConfirmCheckoutCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The change the cashier has asked for in the other currency, if that choice is offered.
    /// </summary>
    private ChangeInOther? ChangeRequest()
    {
        // Without the change currency choice on offer, change goes out in the main currency only.
        if (!IsChangeCurrencyOffered) return null;
        var option = SelectedChangeCurrency;
        return option?.Request(_changeOtherTyped ? ChangeOther : null) is { } request
            ? request with { WithCents = _settingsStore.ChangeWithCents(request.Currency.Code) }
            : null;
    }

    /// <summary>
    /// The single place where the form becomes a payment, used for display, for enabling the
    /// confirm command, and again when the sale is written.
    /// </summary>
    private CheckoutPaymentResult ResolvePayment()
    {
        if (IsMixedPayment)
        {
            // Mixed payments gather every field, including the foreign cash rows and the change
            // request.
            var input = MixedInput();
            return CheckoutPayment.Mixed(input);
        }

        var method = GetStringPaymentMethod();
        // Only cash gives change, so only cash carries a change request.
        var request = PaymentMethods.IsCash(method) ? ChangeRequest() : null;
        var chip = ChargedChip;
        // With a chip charged, the amount received is read in that chip's currency.
        return chip is null
            ? CheckoutPayment.Single(method, TotalSalePrice, AmountReceived, Reference, _rounding, request)
            : CheckoutPayment.SingleForeign(method, TotalSalePrice, chip.Currency, AmountReceived, request, Reference, _rounding);
    }

    /// <summary>
    /// Snapshot of every mixed field; credit is zeroed for the general customer so no debt can be
    /// recorded without a customer.
    /// </summary>
    private MixedPaymentInput MixedInput() => new(
        Total: TotalSalePrice,
        CashReceived: MixedCashReceived,
        Card: MixedCard,
        Transfer: MixedTransfer,
        Credit: IsCreditRadioVisible ? MixedCredit : 0,
        CardReference: MixedCardReference,
        TransferReference: MixedTransferReference,
        ForeignCash: ForeignCashRows.Select(row => new ForeignCashInput(row.Currency, row.Received)).ToList(),
        CardCurrency: SelectedCardCurrency?.Currency,
        TransferCurrency: SelectedTransferCurrency?.Currency,
        Change: ChangeRequest(),
        Rounding: _rounding);

    /// <summary>
    /// Enabled only while CanConfirmCheckout passes; Recalculate re-evaluates it after every
    /// change.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmCheckout))]
    private async Task ConfirmCheckout()
    {
        IsInForm = false;
        // IsLoading hides the close button until the sale is saved or refused.
        IsLoading = true;

        SaleTicketExportData? ticketData = null;
        Domain.Models.Sale? committedSale = null;
        var committedDetails = new List<Domain.Models.SaleDetail>();
        CheckoutPaymentResult? committedPayment = null;
        // Filled after commit with the bulk-sold product ids, which the ticket uses to mark those
        // lines.
        IReadOnlySet<int> bulkProductIds = new HashSet<int>();
        // Read before the cart is cleared in the finally block, for the ticket built afterwards.
        var ticketCustomerName = _cart.IsGeneralCustomer || _cart.SelectedCustomer is null
            ? "Cliente general"
            : _cart.SelectedCustomer.CustomerName;
        // Set on every refusal and on any exception; the finally block clears the cart only while
        // it is false, so a refused sale keeps its cart.
        var saleRefused = false;
        try
        {
            // Working copy of the cart lines; it is read again after RefreshProducts may have
            // changed them.
            var cartLines = _cart.Lines.ToList();
            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            // await using disposes the transaction on every exit; an uncommitted transaction is
            // rolled back when disposed.
            await using var transaction = await context.Database.BeginTransactionAsync();
            // The open session with the highest id, or null when every session has a close time.
            var cashSessionId = await context.CashSessions
                .Where(session => session.ClosedAtUtc == null)
                .OrderByDescending(session => session.Id)
                .Select(session => (int?)session.Id)
                .FirstOrDefaultAsync();

            // Checked before a single row is written.
            if (!cashSessionId.HasValue
                & CashRegisterGate.RequiresOpenSessionToSell(
                    _licenseStore.IsProVersion, _settingsStore.RequireOpenCashRegister))
            {
                // Rolled back before the message box, so the open transaction is not held while
                // the dialog waits for the cashier.
                await transaction.RollbackAsync();
                saleRefused = true;
                DialogHost.Close("RootDialog");
                MessageBox.Show(
                    "La venta no se registró porque no hay una caja abierta. Debe abrirse una caja antes de cobrar.",
                    "Caja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Trancas contra una venta con precio de uno y cobro de otro, en ambos
            // sentidos. Si cambia, no se confirma: el total al precio con el que la
            // cajera cerró el diálogo no cobra el precio actual, y además toda la
            // verificación posterior compara contra el catálogo vigente.
            var productIds = cartLines
                .Where(line => !line.IsMiscellaneous)
                .Select(line => line.ProductId)
                .Distinct()
                .ToList();
            // Runs the synchronous query on a worker thread. The stock changes later made on these
            // same entities are written by the second SaveChangesAsync.
            Dictionary<int, Domain.Models.Product> products = await Task.Run(() =>
                context.Products.IgnoreAutoIncludes()
                    .Where(product => productIds.Contains(product.Id))
                    .ToDictionary(product => product.Id));

            // Snapshot of the current catalogue values that the cart compares its lines against.
            var currentProducts = products.ToDictionary(
                entry => entry.Key,
                entry => new CartProductSnapshot(
                    entry.Value.Id,
                    entry.Value.ProductName,
                    entry.Value.UnitPrice,
                    entry.Value.WholesalePrice,
                    entry.Value.Stock,
                    entry.Value.Status,
                    entry.Value.SoldBy,
                    entry.Value.WholesaleMinQuantity,
                    entry.Value.TracksStock));
            // Any removed or updated product refuses the sale; the cart has already taken the
            // current values for the cashier to review.
            CartCatalogRefreshResult cartRefresh = _cart.RefreshProducts(currentProducts);
            if (cartRefresh.HasCatalogChanges)
            {
                await transaction.RollbackAsync();
                saleRefused = true;
                // Names of removed and updated products, without duplicates, for the log and the
                // message.
                var changedNames = cartRefresh.RemovedProductNames
                    .Concat(cartRefresh.UpdatedProductNames)
                    .Distinct()
                    .ToList();
                _logger.LogWarning("Checkout refused because catalogue values changed for: {Products}", string.Join(", ", changedNames));
                DialogHost.Close("RootDialog");
                MessageBox.Show(
                    "La venta no se registró porque el catálogo cambió. Revisa el carrito antes de cobrar:\n\n"
                    + string.Join("\n", changedNames.Select(name => $"\"{name}\"")),
                    "Carrito actualizado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // Read again, because RefreshProducts may have changed the lines.
            cartLines = _cart.Lines.ToList();

            // Verificación de último instante antes de escribir la venta: si el carrito ya
            // no coincide con el inventario, se rechaza y las líneas se actualizan.
            var availableBefore = products
                .Where(entry => entry.Value.Status)
                .ToDictionary(entry => entry.Key, entry => entry.Value.Stock);
            // Whether each product may be sold past its stock, from its tracking flag and the
            // store setting.
            var stockRules = products.ToDictionary(
                entry => entry.Key,
                entry => StockRules.For(entry.Value.TracksStock, _settingsStore.AllowSellingWithoutStock));
            // A line without a quantity is reviewed as zero.
            var stockRejections = CheckoutStock.Review(
                cartLines.Where(line => !line.IsMiscellaneous).Select(
                    line => new CheckoutStockRequest(line.ProductId, line.ProductName, line.Quantity.GetValueOrDefault())).ToList(),
                availableBefore,
                stockRules);
            if (stockRejections.Count > 0)
            {
                await transaction.RollbackAsync();
                saleRefused = true;
                // Refreshes the cart so the affected lines show current stock before the cashier
                // returns to it.
                _cart.RefreshProducts(currentProducts);
                _logger.LogWarning("Checkout refused: the cart no longer matches inventory. {Rejections}", CheckoutStock.Describe(stockRejections));
                DialogHost.Close("RootDialog");
                MessageBox.Show(
                    "La venta no se registró. El carrito no coincide con el inventario actual:\n\n"
                    + CheckoutStock.Describe(stockRejections) + "\n\nLas líneas afectadas se actualizaron con la información vigente.",
                    "Venta no registrada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Builds the detail rows. A miscellaneous line without a quantity throws, which lands
            // in the catch and keeps the cart. The price-change authoriser is kept only when there
            // is an acting user.
            List<Domain.Models.SaleDetail> saleDetails = [.. cartLines.Select(item => item.IsMiscellaneous
                ? SaleDetailSnapshot.CreateMiscellaneous(item.ProductName,
                    item.Quantity ?? throw new InvalidOperationException("A «Producto varios» line reached the checkout without a quantity."),
                    item.Product.UnitPrice, item.Discount, item.AmountAsked)
                : SaleDetailSnapshot.Create(products[item.ProductId], item.Quantity!.Value, _settingsStore.WholesalePolicy, item.AmountAsked, item.Discount, item.ChangedPrice,
                    _session.ActingUserId is null ? null : item.PriceChangeAuthorizedById))];
            var saleDiscount = _cart.Discount;
            // Spreads the sale-level discount over the detail rows and returns the amount taken
            // off.
            var saleDiscountAmount = SaleDetailSnapshot.ApplySaleDiscount(saleDetails, saleDiscount);

            // The lines, after discounts, must add up to the total the payment was worked out for;
            // otherwise the payment no longer matches the goods.
            if (saleDetails.Sum(detail => detail.LineTotal) != TotalSalePrice)
            {
                await transaction.RollbackAsync();
                saleRefused = true;
                _logger.LogWarning("Checkout refused: the lines total {LinesTotal} but the payment was for {Total}",
                    saleDetails.Sum(detail => detail.LineTotal), TotalSalePrice);
                DialogHost.Close("RootDialog");
                MessageBox.Show(
                    "La venta no se registró porque el total cambió mientras se cobraba. Revisa el carrito antes de cobrar.",
                    "Carrito actualizado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Resolved again from the current form, so the stored parts match what was shown; its
            // rounding is then spread over the lines.
            var payment = ResolvePayment();
            SaleDetailSnapshot.ApplyCashRounding(saleDetails, payment.CashRounding);
            // Read inside the transaction, just before the insert.
            var saleNumber = await Task.Run(() => SaleNumberQuery.NextNumber(context));
            // Customer id and name snapshot are null for the general customer. Discount percentage
            // and name are stored only when a discount amount was taken off.
            var newSale = new Domain.Models.Sale
            {
                Number = saleNumber,
                PaymentMethod = payment.SaleMethod,
                SaleDateTime = DateTime.UtcNow,
                CustomerId = _cart.IsGeneralCustomer ? null : _cart.SelectedCustomer!.Id,
                CustomerNameSnapshot = _cart.IsGeneralCustomer ? null : _cart.SelectedCustomer!.CustomerName,
                CashSessionId = cashSessionId,
                DiscountAmount = saleDiscountAmount,
                DiscountPercentage = saleDiscountAmount > 0 && saleDiscount.Kind == SaleDiscountKind.Percentage
                    ? saleDiscount.Value : null,
                DiscountName = saleDiscountAmount > 0 ? saleDiscount.Name : null,
                CashRounding = payment.CashRounding,
                // The authoriser is kept only when the sale or one of its lines carries a discount.
                DiscountAuthorizedById = saleDiscountAmount > 0 || saleDetails.Any(detail => detail.LineDiscount > 0)
                    ? _cart.DiscountAuthorizedById : null,
                UserId = _session.ActingUserId,
            };

            // Details and payment parts are attached to the sale so one SaveChangesAsync inserts
            // them together.
            foreach (var saleDetail in saleDetails)
                newSale.SaleDetails.Add(saleDetail);

            foreach (var part in payment.Parts)
                newSale.Payments.Add(SalePaymentMapping.ToEntity(part));

            context.Sales.Add(newSale);
            // This first save gives newSale its Id, which the inventory movements and the customer
            // debt need.
            await context.SaveChangesAsync();

            // Descontada con el stock que la venta leyó, como un movimiento más.
            ApplyInventoryDecrease(context, products, saleDetails, newSale.SaleDateTime, newSale.Id);

            // Debt is recorded only for a named customer and only for the credit part of the
            // payment.
            if (newSale.CustomerId is not null && payment.CreditAmount > 0)
                await CustomerDebts.AddCreditSaleAsync(
                    context, newSale.CustomerId.Value, payment.CreditAmount, newSale.Id,
                    DateTime.UtcNow, newSale.UserId);

            // A held ticket that was resumed into this cart is deleted here.
            if (_cart.TicketId is { } ticketId)
            {
                // ExecuteDelete runs at once inside the open transaction instead of waiting for
                // SaveChangesAsync.
                await Task.Run(() => context.HeldSales.Where(ticket => ticket.Id == ticketId).ExecuteDelete());
            }

            // Writes the stock changes, movements and debt; the commit then makes the whole sale
            // visible at once.
            await context.SaveChangesAsync();
            await transaction.CommitAsync();

            // Kept for the steps after the try block, which run only when a sale was committed.
            committedSale = newSale;
            committedDetails = saleDetails;
            committedPayment = payment;
            // Only products sold in bulk are marked, so their ticket lines can be shown
            // differently.
            bulkProductIds = products.Values
                .Where(product => product.SoldBy == SoldBy.Bulk)
                .Select(product => product.Id)
                .ToHashSet();
            // Used by the snackbar when there is no change screen.
            FinishedMessage = $"{SaleNumbering.Describe(newSale.Number)} registrada";
            // Sets _finishedHasChange, which the finally block reads to keep or close the dialog.
            ShowFinished(payment);
        }
        catch (Exception exception)
        {
            // The uncommitted transaction is rolled back when disposed, so the sale is not stored
            // and the cart is kept.
            saleRefused = true;
            _logger.LogError(exception, "The sale could not be registered");
            DialogHost.Close("RootDialog");
            MessageBox.Show(
                $"La venta no se registró debido a un error. El carrito se conservó sin cambios.\n\nDetalle: {exception.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs after every path; only a committed sale clears the cart and the held-ticket
            // link.
            if (!saleRefused)
            {
                _cart.ForgetTicket();
                _cart.Clear();
                _notifications.Clear();
                // With change to hand back, the dialog stays open on the change screen until
                // NewSale or StartNextSale closes it.
                if (_finishedHasChange)
                {
                    // Keep the dialog open until the cashier acknowledges change.
                    IsChangeShown = true;
                    IsLoading = false;
                }
                else
                {
                    IsLoading = false;
                    DialogHost.Close("RootDialog");
                    // With no change, the dialog closes and the result appears as a snackbar.
                    _notifications.Enqueue(FinishedMessage);
                }
            }
        }

        // Ticket is built once so screen, printer, and export show the same paper.
        // El saldo y la dirección necesitan la base: se leen tras confirmar la venta.
        if (committedSale is not null)
        {
            // Ticket failures after commit only warn; the sale is already stored.
            try
            {
                // The balance is read after commit so it includes this sale; it is read only when
                // the setting is on and the sale has a customer.
                WeldeRia.Domain.Customers.SaleTicketBalance? balance =
                    _settingsStore.ShowTicketCustomerBalance && committedSale.CustomerId.HasValue
                        ? await WeldeRia.EntityFramework.Queries.Customers.SaleTicketBalanceQuery.ReadAsync(
                            _contextFactory, committedSale.Id, _settingsStore.ShowTicketPreviousBalance)
                        : null;
                // Sheet papers need the customer address and phone; roll papers use the empty
                // details.
                var sheet = WeldeRia.WPF.Services.TicketPapers.IsSheet(_settingsStore.Paper)
                    ? await WeldeRia.EntityFramework.Queries.Sale.TicketSheetQuery.ReadAsync(
                        _contextFactory, committedSale.Id)
                    : TicketSheetDetails.None;
                // Built once so screen, printer and export all use the same data.
                ticketData = BuildTicketData(committedSale, committedDetails, committedPayment!, ticketCustomerName, bulkProductIds, balance, sheet);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception,
                    "Sale {SaleId} (N.º {SaleNumber}) was registered but its ticket could not be built",
                    committedSale.Id, committedSale.Number);
                MessageBox.Show(
                    $"La venta se registró correctamente. No fue posible preparar el ticket.\n\nDetalle: {exception.Message}",
                    "Ticket",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // Opens the drawer only for a committed sale whose payment parts require it.
        if (committedSale is not null && CashDrawer.OpensFor(committedPayment!.Parts))
            await _drawer.OpenAfterAsync("La venta se guardó.");

        // Printing needs built ticket data, the pro licence and the auto-print setting; a print
        // failure only warns.
        if (ticketData is not null && _licenseStore.IsProVersion && _settingsStore.AutoPrintTicket)
        {
            try
            {
                await _thermalPrinterService.PrintTicketAsync(
                    ticketData, _settingsStore.PrinterName, _settingsStore.Paper, _settingsStore.PrintCopies);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    $"La venta se registró correctamente. No fue posible imprimir el ticket.\n\nDetalle: {exception.Message}",
                    "Impresión",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Fills the texts for the change screen; it expects ChangeFigures to return at least one
    /// figure.
    /// </summary>
    private void ShowFinished(CheckoutPaymentResult payment)
    {
        _finishedHasChange = CheckoutCurrencies.HasChange(payment);
        var figures = CheckoutCurrencies.ChangeFigures(
            payment.Change, payment.ForeignChange, payment.ForeignChangeCode);
        FinishedChangeText = Money(figures[0]);
        // A second figure exists when the change is split between two currencies.
        HasFinishedSecondChange = figures.Count > 1;
        FinishedSecondChangeText = HasFinishedSecondChange ? Money(figures[1]) : CultureText.Empty;
        // Copied into locals so the deferred text uses this moment's values.
        var symbol = _mainSymbol;
        var showsCurrencies = ShowsCurrencies;
        FinishedCashReceivedText = new CultureText(provider => CheckoutCurrencies.CashReceived(
            payment, symbol, showsCurrencies, provider));
    }

    /// <summary>
    /// Collects what the cashier types over the change screen, such as the first item of the next
    /// sale; input before the change is shown, or after it closes, is ignored.
    /// </summary>
    public void TypeOverChange(string text)
    {
        if (IsChangeShown && !_changeClosed)
            _typedOverChange.Append(text);
    }

    /// <summary>
    /// Removes the last typed character; with nothing typed it does nothing.
    /// </summary>
    public void EraseOverChange()
    {
        if (_typedOverChange.Length > 0)
            _typedOverChange.Length -= 1;
    }

    public bool HasTypedOverChange => _typedOverChange.Length > 0;

    /// <summary>
    /// Closes the change screen without carrying a lookup into the next sale.
    /// </summary>
    [RelayCommand]
    private void NewSale()
    {
        CloseChange(lookUp: false);
    }

    /// <summary>
    /// Carries what was typed over the change into the next sale and closes the dialog.
    /// </summary>
    public void StartNextSale()
    {
        CloseChange(lookUp: true);
    }

    /// <summary>
    /// Runs once per dialog. Example: typing "  7501 " and calling StartNextSale gives
    /// TypedForNextSale "7501" and LooksUpTypedForNextSale true; NewSale with the same text keeps
    /// "7501" but without the lookup.
    /// </summary>
    private void CloseChange(bool lookUp)
    {
        if (!IsChangeShown || _changeClosed) return;
        _changeClosed = true;
        // Trimmed so text made only of spaces counts as nothing typed.
        var typed = _typedOverChange.ToString().Trim();
        TypedForNextSale = typed.Length > 0 ? typed : null;
        LooksUpTypedForNextSale = lookUp && TypedForNextSale is not null;
        DialogHost.Close("RootDialog");
    }

    /// <summary>
    /// Builds the ticket data sheet once after commit for screen, printer, and export reuse.
    /// </summary>
    /// <param name="balance">Saldo del cliente con la venta incluida; null cuando el
    /// campo está apagado o la venta es a cliente general.</param>
    private SaleTicketExportData BuildTicketData(
        Domain.Models.Sale sale,
        List<Domain.Models.SaleDetail> saleDetails,
        CheckoutPaymentResult payment,
        string customerName,
        IReadOnlySet<int> bulkProductIds,
        WeldeRia.Domain.Customers.SaleTicketBalance? balance,
        WeldeRia.EntityFramework.Queries.Sale.TicketSheetDetails sheet)
    {
        // The ticket total adds the payment's cash rounding to the unrounded total, matching
        // TotalText on screen.
        var ticketMoney = _settingsStore.CurrencySymbol;
        // The cashier name is shown only when the sale has a user and the session has cashiers.
        return new SaleTicketExportData
        {
            SaleNumber = sale.Number,
            // Guardada en UTC, mostrada en la hora del equipo.
            SaleDateTime = sale.SaleDateTime.ToLocalTime(),
            PaymentMethod = payment.SaleMethod,
            Payments = payment.Parts,
            Total = TotalSalePrice + payment.CashRounding,
            SaleDiscount = sale.DiscountAmount,
            CashRounding = payment.CashRounding,
            SaleDiscountLabel = SaleTicketExportData.LabelSaleDiscount(sale),
            CustomerName = customerName,
            CustomerBalance = balance,
            CustomerAddress = sheet.CustomerAddress,
            CustomerPhone = sheet.CustomerPhone,
            CashierName = sale.UserId is not null && _session.HasCashiers
                ? _session.Current?.Name : null,
            BusinessName = _settingsStore.BusinessName,
            CurrencySymbol = ticketMoney,
            Lines = saleDetails.Select(detail
                => SaleTicketLineData.From(detail, detail.ProductId is { } id && bulkProductIds.Contains(id))).ToList(),
            BusinessAddress = _settingsStore.BusinessAddress,
            BusinessPhone = _settingsStore.BusinessPhone,
            LogoPath = ProductImageService.GetAbsolutePath(_settingsStore.LogoPath),
            Profile = TicketPaperProfile.ForRoll(_settingsStore.Paper)
        };
    }

    /// <summary>
    /// Determines the payment method selected by the cashier.
    /// </summary>
    private string GetStringPaymentMethod()
    {
        // The first true flag wins in the order cash, transfer, card; with none set the method is
        // credit. Mixed payments use this only to decide about chips and the change currency.
        if (IsCashPayment)
        {
            return "Efectivo";
        }
        else if (IsTransferPayment)
        {
            return "Transferencia";
        }
        else if (IsCardPayment)
        {
            return "Tarjeta";
        }
        else
        {
            return "Crédito";
        }
    }

    /// <summary>Whether the form can be confirmed.</summary>
    private bool CanConfirmCheckout()
    {
        // Mixed needs a valid resolved payment. Cash also needs no validation errors and a nonzero
        // amount. Every other single method passes here.
        if (IsMixedPayment)
        {
            return ResolvePayment().IsValid;
        }
        else if (IsCashPayment)
        {
            // HasErrors includes the AmountReceived validation, so cash below the amount due
            // blocks the command before the payment is even resolved.
            if (HasErrors)
            {
                return false;
            }
            if (IsAmountReceivedDefault())
            {
                return false;
            }
            return ResolvePayment().IsValid;
        }
        else
        {
            return true;
        }
    }

    /// <summary>Checks whether the amount received is zero.</summary>
    private bool IsAmountReceivedDefault()
    {
        // Zero means the cashier has not entered an amount yet, including right after a chip was
        // chosen.
        if (AmountReceived == 0)
            return true;
        return false;

    }


    /// <summary>
    /// Descuenta el stock de los productos que lo controlan.
    /// La salida es un movimiento de inventario: el conteo queda encadenado y el
    /// historial del producto muestra también lo vendido.
    /// </summary>
    private static void ApplyInventoryDecrease(
        ZenravanDbContext context,
        Dictionary<int, Domain.Models.Product> products,
        List<Domain.Models.SaleDetail> saleDetails,
        DateTime dateTime,
        int saleId)
    {
        // Stock is taken from the product entities loaded at the start of the checkout. Example:
        // stock 10 and a line of 3 store a movement with snapshot 10 and 7 after, and set the
        // product to 7.
        foreach (var saleDetail in saleDetails)
        {
            // Miscellaneous lines have no product id and no stock to move.
            if (saleDetail.ProductId is not { } productId)
                continue;
            // Every product id in the details came from the products dictionary, so the lookup
            // finds it.
            var product = products[productId];
            // Products that do not track stock get no movement.
            if (!product.TracksStock)
                continue;
            var stockSnapshot = product.Stock;
            product.Stock -= saleDetail.Quantity;
            context.ProductInventoryMovements.Add(new Domain.Models.ProductInventoryMovement
            {
                ProductId = productId,
                MovementType = InventoryMovementType.StockDecrease,
                Quantity = saleDetail.Quantity,
                MovementDateTime = dateTime,
                StockSnapshot = stockSnapshot,
                StockAfterMovement = product.Stock,
                Reason = "Venta",
                SaleId = saleId,
                ProductNameSnapshot = saleDetail.ProductName,
            });
        }
    }
}
