/*
 * Drives the form for returning items from a sale that has already been charged. The cashier picks
 * lines and quantities, chooses how the money goes back, confirms, and the view model sends one
 * SaleReturnRequest to SaleReturnQuery. No amount is stored: each is derived on demand from the
 * sale, the line items and SaleReturns helpers. Because of that, every change goes through
 * OnLinesChanged or OnMoneyChanged, which re-raise the dependent properties and the command
 * states. The refund choice is held as a method, a currency code and a split flag, once for the
 * main part and once for the rest after debt. SyncChoices mirrors that state onto the foreign
 * choice items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Queries.Returns;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// "Devolver venta": regreso productos de una venta ya cobrada.
/// </summary>
public partial class SaleReturnViewModel : ObservableObject
{
    /// <summary>La venta de origen: los montos salen de aquí, nada del formulario.</summary>
    private readonly ReturnableSale _sale;
    /// <summary>El símbolo de los importes en pantalla: siempre la moneda principal.</summary>
    private readonly string _mainSymbol;

    // Con qué moneda va cada parte. null = la moneda principal; las demás, por código.
    private string _optionCurrencyCode;

    /// <summary>
    /// Uses the same convention as _optionCurrencyCode, for the method of the rest when part of the
    /// refund goes to the customer's debt.
    /// </summary>
    private string _restCurrencyCode;

    /// <summary>
    /// True when the main choice is the foreign cash item that splits the refund between that
    /// currency and the main one.
    /// </summary>
    private bool _optionSplit;

    /// <summary>
    /// The split flag for the rest choice, always written together with _restCurrencyCode.
    /// </summary>
    private bool _restSplit;

    /// <summary>
    /// Raised while SyncChoices writes the selection flags of the foreign items, so any call into
    /// SelectForeign during that loop returns at once.
    /// </summary>
    private bool _updatingChoices;

    /// <summary>
    /// Receives the request built in RegisterAsync.
    /// </summary>
    private readonly SaleReturnQuery _query;
    /// <summary>
    /// El interruptor, vigente en este mismo momento: lo que cuenta es el valor en el instante de confirmar.
    /// </summary>
    private readonly Func<bool> _requiresOpenSession;
    /// <summary>La caja en el momento de entrar.</summary>
    private readonly bool _hasOpenSession;
    /// <summary>
    /// After a successful registration the return goes to _registered. After a refusal by the
    /// query, _refused runs. _cancelled runs from Cancel, and through Escape, only while nothing is
    /// being saved.
    /// </summary>
    private readonly Func<SaleReturn, Task> _registered;
    private readonly Func<Task> _refused;
    private readonly Action _cancelled;

    /// <summary>Impide que un segundo clic registre la devolución dos veces.</summary>
    private bool _saving;

    /// <summary>
    /// The return form for <paramref name="sale" />, opening on the sale's own way of paying: debt
    /// when part of it went to the customer's debt and debt is offered, otherwise the method (and
    /// currency) of its largest money part.
    /// </summary>
    /// <param name="requiresOpenSession">Read live: whether a return needs an open cash session.</param>
    /// <param name="registerOpen">Whether a cash session was open when the form was opened.</param>
    /// <param name="onSaved">Called with the return once it is registered.</param>
    /// <param name="reloadForm">Called after the query refuses the return, to read the sale again.</param>
    /// <param name="goBack">Called when the cashier leaves without registering.</param>
    /// <param name="mainSymbol">The main currency's symbol, for every amount on screen.</param>
    /// <param name="cashRounding">The cash rounding in force, the same as at checkout.</param>
    public SaleReturnViewModel(
        ReturnableSale sale,
        SaleReturnQuery query,
        Func<bool> requiresOpenSession,
        bool registerOpen,
        Func<SaleReturn, Task> onSaved,
        Func<Task> reloadForm,
        Action goBack,
        string mainSymbol,
        CashRounding? cashRounding)
    {
        _sale = sale;
        _query = query;
        _requiresOpenSession = requiresOpenSession;
        _hasOpenSession = registerOpen;
        _registered = onSaved;
        _refused = reloadForm;
        _cancelled = goBack;
        _mainSymbol = mainSymbol;
        _cashRounding = cashRounding;
        // Reason starts empty rather than null; ReasonLength still handles null.
        reason = string.Empty;

        // OnLinesChanged is passed to each line item as the callback that re-raises this view
        // model's totals.
        Lines = new ObservableCollection<SaleReturnLineItem>(
            sale.Lines.Select(line => new SaleReturnLineItem(line, OnLinesChanged, sale.SaleDiscountPercentage, mainSymbol)));
        // Decided once, from whether the sale has a customer and from that customer's balance.
        OffersDebt = SaleReturns.OffersDebt(sale.CustomerId.HasValue, sale.CustomerBalance);

        // Each foreign money part can be given back as it came; foreign cash can also be split
        // between that currency and the main one.
        var choices = new List<ForeignRefundChoiceItem>();
        foreach (var foreign in SaleReturns.ForeignOptions(sale.Payments))
        {
            choices.Add(new ForeignRefundChoiceItem(foreign, SelectForeign));
            // A foreign cash payment yields two items, the plain one and a split one. Card and
            // transfer payments yield only the plain one.
            if (foreign.Option == RefundOption.Cash)
            {
                choices.Add(new ForeignRefundChoiceItem(foreign, SelectForeign, isSplit: true));
            }
        }
        // Fixed for the life of the form; the three Foreign*Options lists filter it by method.
        ForeignChoices = choices;

        // Set through the fields, so no change handler runs while the form is being built.
        var (moneyOption, moneyCurrency) = SaleReturns.DefaultMoneyChoice(sale.Payments);
        // Example: when DefaultOption picks Debt, the main choice is Debt with no currency, and
        // the rest opens on the largest money part's method and currency. Otherwise the main and
        // rest choices both open on that money part.
        option = SaleReturns.DefaultOption(sale.Payments, OffersDebt) == RefundOption.Debt ? RefundOption.Debt : moneyOption;
        _optionCurrencyCode = option == RefundOption.Debt ? null : moneyCurrency;
        restOption = moneyOption;
        _restCurrencyCode = moneyCurrency;
        // Marks the foreign item that matches the defaults and raises the radio properties.
        SyncChoices();
    }

    /// <summary>
    /// May stay null; it goes into the request unchanged, as does AuthorizedById.
    /// </summary>
    public int? UserId { get; init; }

    public int? AuthorizedById { get; init; }

    public ObservableCollection<SaleReturnLineItem> Lines { get; }

    /// <summary>
    /// The main refund method. When it is Debt, the money left over after debt uses RestOption
    /// instead (see MoneyOption).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash))]
    [NotifyPropertyChangedFor(nameof(IsCard))]
    [NotifyPropertyChangedFor(nameof(IsTransfer))]
    [NotifyPropertyChangedFor(nameof(IsDebt))]
    private RefundOption option;

    /// <summary>Cómo se devuelve el resto de una devolución a cuenta.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRestCash))]
    [NotifyPropertyChangedFor(nameof(IsRestCard))]
    [NotifyPropertyChangedFor(nameof(IsRestTransfer))]
    private RefundOption restOption;

    /// <summary>
    /// The generated setter calls this only when the value really differs. That is why
    /// SelectForeign and SelectMain also call OnMoneyChanged themselves.
    /// </summary>
    partial void OnOptionChanged(RefundOption value) => OnMoneyChanged();

    partial void OnRestOptionChanged(RefundOption value) => OnMoneyChanged();

    /// <summary>El redondeo del efectivo, el mismo que en el cobro.</summary>
    private readonly CashRounding? _cashRounding;

    public string Title => SaleNumbering.Describe(_sale.Number);

    public string Subtitle
    {
        get
        {
            // The stored time is UTC; SpecifyKind marks it as such before it is converted to local
            // time for display.
            var when = DateTimeDisplayService.Current.DateAndTime(DateTime.SpecifyKind(_sale.SaleDateTimeUtc, DateTimeKind.Utc).ToLocalTime());
            // Falls back to the general customer both when no customer is linked and when the
            // linked customer has no name.
            var customer = _sale.CustomerId.HasValue ? _sale.CustomerName ?? "Cliente general" : "Cliente general";
            return $"{when} · {customer} · {_sale.PaymentMethod}";
        }
    }

    public bool AnyLineTracksStock => Lines.Any(line => line.TracksStock);

    /// <summary>
    /// Set only in the constructor. Choosing Debt counts in Split and in the request only while
    /// this is true.
    /// </summary>
    public bool OffersDebt
    {
        get;
    }

    #region Rueda: cada elección tiene su ficha

    public string DebtOptionText => $"Descontar de su deuda (debe {Money(_sale.CustomerBalance)})";

    /// <summary>
    /// The main-currency radios read true only with no currency code, so picking a foreign item of
    /// the same method turns them off. A false write from a radio being unchecked is ignored,
    /// because another choice is already being set.
    /// </summary>
    public bool IsCash
    {
        get => Option == RefundOption.Cash && _optionCurrencyCode == null;
        set
        {
            if (value) SelectMain(RefundOption.Cash);
        }
    }

    public bool IsCard
    {
        get => Option == RefundOption.Card && _optionCurrencyCode == null;
        set
        {
            if (value) SelectMain(RefundOption.Card);
        }
    }

    public bool IsTransfer
    {
        get => Option == RefundOption.Transfer && _optionCurrencyCode == null;
        set
        {
            if (value) SelectMain(RefundOption.Transfer);
        }
    }

    /// <summary>
    /// Debt has no currency, so only the method is compared.
    /// </summary>
    public bool IsDebt
    {
        get => Option == RefundOption.Debt;
        set
        {
            if (value) SelectMain(RefundOption.Debt);
        }
    }

    /// <summary>
    /// The rest radios mirror the main ones but act on RestOption and the rest currency.
    /// </summary>
    public bool IsRestCash
    {
        get => RestOption == RefundOption.Cash && _restCurrencyCode == null;
        set
        {
            if (value) SelectMain(RefundOption.Cash, rest: true);
        }
    }

    public bool IsRestCard
    {
        get => RestOption == RefundOption.Card && _restCurrencyCode == null;
        set
        {
            if (value) SelectMain(RefundOption.Card, rest: true);
        }
    }

    public bool IsRestTransfer
    {
        get => RestOption == RefundOption.Transfer && _restCurrencyCode == null;
        set
        {
            if (value) SelectMain(RefundOption.Transfer, rest: true);
        }
    }

    #endregion

    #region Moneda original

    private IReadOnlyList<ForeignRefundChoiceItem> ForeignChoices { get; }

    private static IFormatProvider Culture => CultureInfo.CurrentCulture;

    /// <summary>
    /// Each method's list of foreign items for the view; the cash list also holds the split items.
    /// </summary>
    public IEnumerable<ForeignRefundChoiceItem> ForeignCashOptions => ForeignChoices.Where(c => c.Option.Option == RefundOption.Cash);

    public IEnumerable<ForeignRefundChoiceItem> ForeignCardOptions => ForeignChoices.Where(c => c.Option.Option == RefundOption.Card);

    public IEnumerable<ForeignRefundChoiceItem> ForeignTransferOptions => ForeignChoices.Where(c => c.Option.Option == RefundOption.Transfer);

    /// <summary>La otra moneda en la que sale el dinero, o null: la moneda principal.</summary>
    private ForeignRefundOption? MoneyCurrency
        => ForeignChoices.Where(c => !c.IsSplit).Select(c => c.Option)
            .Where(c => c.Option == MoneyOption
                && c.CurrencyCode == (Option == RefundOption.Debt ? _restCurrencyCode : _optionCurrencyCode))
            .Cast<ForeignRefundOption?>()
            .FirstOrDefault();

    /// <summary>Si la parte del dinero va partida entre dos monedas.</summary>
    private bool IsSplit => Option == RefundOption.Debt ? _restSplit : _optionSplit;

    /// <summary>Lo que se entrega en la otra moneda.</summary>
    private decimal ForeignRefundAmount
        => MoneyCurrency is { } c
            ? SaleReturns.ForeignRefund(Split.MoneyAmount, Split.DebtAmount, c,
                _sale.Payments, Completes, _sale.EarlierReturns ?? Array.Empty<(string, decimal, decimal)>())
            : 0m;

    /// <summary>
    /// Example: Debt is chosen and it absorbs the whole total, so MoneyAmount is 0 and
    /// ShowsRestMethod is false. The split box then stays hidden even if a split item was picked
    /// for the rest.
    /// </summary>
    public bool ShowsSplitRefund => IsSplit && MoneyCurrency is not null && (Option != RefundOption.Debt || ShowsRestMethod);

    public string SplitRefundLabel => $"Importe en {MoneyCurrency?.CurrencyCode}";

    /// <summary>
    /// Empty when no foreign currency is chosen.
    /// </summary>
    public string SplitRefundRate
        => MoneyCurrency is { } c ? ForeignMoney.RateLabel(c.CurrencyCode, c.ExchangeRate, _mainSymbol, Culture) : string.Empty;

    /// <summary>
    /// Lo que se entrega en la moneda principal junto al importe en la otra; null: sin partir, o
    /// sin aún un importe válido.
    /// </summary>
    private decimal? SplitMainCash
        => ShowsSplitRefund && MoneyCurrency is { } c && SplitForeignAmount is { } foreign
            ? SaleReturns.SplitRefundRemainder(Split.MoneyAmount, c.ExchangeRate, foreign)
            : null;

    /// <summary>
    /// The main-currency amount handed over together with the typed foreign amount.
    /// </summary>
    public string SplitRefundRemainderText
        => SplitMainCash is { } mainCash ? $"+ {Money(mainCash)}" : string.Empty;

    /// <summary>Por qué aún no se puede devolver con ese importe partido, o null.</summary>
    private string SplitRefundProblem
    {
        get
        {
            // No message while the split box is hidden, while nothing is refunded as money, or
            // once the typed amount already yields a remainder.
            if (!ShowsSplitRefund || Split.MoneyAmount <= 0m || SplitMainCash != null)
            {
                return null;
            }

            // MoneyCurrency is non-null here, because ShowsSplitRefund requires it.
            var min = SaleReturns.MinSplitRefund(MoneyCurrency.Value.ExchangeRate);
            var max = SaleReturns.MaxSplitRefund(Split.MoneyAmount, MoneyCurrency.Value.ExchangeRate);
            // The range derived from the rate and the money part is empty, so no foreign amount
            // can work.
            if (max < min)
            {
                return "El importe es demasiado pequeño para devolverlo en dos monedas.";
            }

            var minText = ForeignMoney.ForeignText(MoneyCurrency.Value.CurrencyCode, min, Culture);

            // A one-value range asks for that exact amount; otherwise both bounds are shown in the
            // foreign currency.
            return min == max
                ? $"Escribe {minText}."
                : $"Escribe un importe entre {minText} y {ForeignMoney.ForeignText(MoneyCurrency.Value.CurrencyCode, max, Culture)}.";
        }
    }

    /// <summary>
    /// Handles a click on a foreign item, for the main choice or, when rest is true, for the rest
    /// choice.
    /// </summary>
    private void SelectForeign(ForeignRefundChoiceItem item, bool rest)
    {
        if (_updatingChoices)
        {
            return;
        }

        // Any change of choice clears the typed foreign amount, so a value meant for one currency
        // is not carried to another.
        SplitForeignAmount = 0m;
        if (rest)
        {
            // The currency and split flag are written before the method, so the OnMoneyChanged
            // raised by the method's setter already sees the new currency.
            _restCurrencyCode = item.Option.CurrencyCode;
            _restSplit = item.IsSplit;
            RestOption = item.Option.Option;
        }
        else
        {
            _optionCurrencyCode = item.Option.CurrencyCode;
            _optionSplit = item.IsSplit;
            Option = item.Option.Option;
        }

        // Called explicitly because switching between main and foreign of the same method leaves
        // the method unchanged, and then no setter hook fires.
        SyncChoices();
        OnMoneyChanged();
    }

    /// <summary>
    /// The main-currency counterpart of SelectForeign: it clears the currency and split flag of the
    /// chosen part.
    /// </summary>
    private void SelectMain(RefundOption value, bool rest = false)
    {
        SplitForeignAmount = 0m;
        if (rest)
        {
            _restCurrencyCode = null;
            _restSplit = false;
            RestOption = value;
        }
        else
        {
            _optionCurrencyCode = null;
            _optionSplit = false;
            Option = value;
        }

        SyncChoices();
        OnMoneyChanged();
    }

    /// <summary>
    /// Copies the current method, currency and split state onto every foreign item, for both parts.
    /// </summary>
    private void SyncChoices()
    {
        _updatingChoices = true;
        foreach (var choice in ForeignChoices)
        {
            choice.IsSelected = Option == choice.Option.Option
                && _optionCurrencyCode == choice.Option.CurrencyCode && _optionSplit == choice.IsSplit;
            choice.IsRestSelected = RestOption == choice.Option.Option
                && _restCurrencyCode == choice.Option.CurrencyCode && _restSplit == choice.IsSplit;
        }
        _updatingChoices = false;

        // The main-currency radios also depend on the currency codes, which the
        // NotifyPropertyChangedFor attributes on the method fields do not cover.
        foreach (var name in new[] { nameof(IsCash), nameof(IsCard), nameof(IsTransfer), nameof(IsDebt), nameof(IsRestCash), nameof(IsRestCard), nameof(IsRestTransfer) })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// The foreign amount typed by the cashier for a split refund; null means no amount yet.
    /// </summary>
    [ObservableProperty]
    private decimal? splitForeignAmount;

    /// <summary>
    /// The remainder, the notice and the split problem all depend on this amount.
    /// </summary>
    partial void OnSplitForeignAmountChanged(decimal? value) => OnMoneyChanged();
    #endregion

    /// <summary>La suma de lo que devuelve cada línea.</summary>
    public decimal LinesTotal => Lines.Sum(line => line.Refund);

    /// <summary>
    /// Zero with nothing selected. Otherwise SaleReturns works out how much of the sale's own
    /// rounding comes back, from Completes, what was charged, _sale.EarlierGiven and the lines'
    /// sum.
    /// </summary>
    public decimal SaleRoundingBack
        => HasSelection ? SaleReturns.SaleRoundingBack(Completes, _sale.Charged, _sale.EarlierGiven, LinesTotal) : 0m;

    public string SaleRoundingBackText
        => SaleRoundingBack != 0m ? $"Ajuste de la devolución: {CashRounding.Signed(SaleRoundingBack, Culture, _mainSymbol)}" : string.Empty;

    /// <summary>La devolución entera: las líneas y el ajuste del redondeo de la venta.</summary>
    public decimal Total => LinesTotal + SaleRoundingBack;

    /// <summary>
    /// Shows what actually goes back: the debt part plus the money after cash rounding, which can
    /// differ from Total.
    /// </summary>
    public string TotalText => Money(Split.DebtAmount + MoneyHanded);

    /// <summary>Los productos solos, cuando el total no coincide con ellos.</summary>
    public string ProductsTotalText
        => SaleRoundingBack != 0m || MoneyHanded != Split.MoneyAmount ? $"Productos: {Money(LinesTotal)}" : string.Empty;

    private IEnumerable<SaleReturnLineItem> Selected => Lines.Where(line => line.IsSelected);

    public bool HasSelection => Selected.Any();

    /// <summary>
    /// Only lines that can be returned take part. An unselected line, or one with a problem, counts
    /// as returning 0 of what remains, so an invalid quantity does not count toward completing the
    /// sale.
    /// </summary>
    public bool Completes => HasSelection && SaleReturns.Completes(
        Lines.Where(line => line.CanReturn).Select(line => (line.Remaining, line.IsSelected && !line.HasProblem ? line.QuantityToReturn : 0m)));

    /// <summary>
    /// A return that completes the sale is presented as annulling it.
    /// </summary>
    public string ConfirmText => Completes ? "ANULAR VENTA" : "DEVOLVER";

    public string ConfirmQuestion
        => Completes
            ? $"¿Anular la venta N.º {_sale.Number.ToString(CultureInfo.InvariantCulture)}?"
            : "¿Registrar la devolución?";

    public string ConfirmDetail
    {
        get
        {
            var parts = new List<string> { Notice };
            // Only selected lines that track stock are counted. Example: 2 returned and 1 withheld
            // reads "Vuelven al stock 2 de los 3 productos."
            var returned = Selected.Count(line => line.TracksStock && line.ReturnToStock);
            var withheld = Selected.Count(line => line.TracksStock && !line.ReturnToStock);
            if (returned > 0 && withheld == 0)
            {
                parts.Add(returned == 1 ? "El producto vuelve al stock." : "Los productos vuelven al stock.");
            }
            else if (returned > 0)
            {
                parts.Add(returned == 1
                    ? $"Vuelve al stock 1 de los {returned + withheld} productos."
                    : $"Vuelven al stock {returned} de los {returned + withheld} productos.");
            }
            else if (withheld > 0)
            {
                parts.Add("Nada vuelve al stock.");
            }

            parts.Add("No se puede deshacer.");
            // Notice can be empty, so empty parts are dropped before joining.
            return string.Join(" ", parts.Where(part => part.Length > 0));
        }
    }

    /// <summary>
    /// Shared by Confirm and Register; IsSaving disables both while a registration runs.
    /// </summary>
    private bool CanConfirm() => HasSelection && Total > 0m && !HasProblem && !IsSaving;

    public bool IsChoosing => !IsConfirming;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChoosing))]
    private bool isConfirming;

    [ObservableProperty]
    private bool isSaving;

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var line in Lines)
        {
            line.SelectEverything();
        }
    }

    /// <summary>
    /// Only switches to the confirmation page; nothing is saved until RegisterAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm() => IsConfirming = true;

    /// <summary>Vuelve a la selección con lo que se hubiera marcado intacto.</summary>
    [RelayCommand]
    private void Back() => IsConfirming = false;

    /// <summary>Una página hacia atrás; desde la primera, cancela.</summary>
    [RelayCommand]
    private void Escape()
    {
        // On the confirmation page Escape goes back to choosing, except while a registration is in
        // flight.
        if (IsConfirming)
        {
            if (!_saving)
            {
                IsConfirming = false;
            }
            return;
        }

        Cancel();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Leaving is blocked while saving, so the form is not closed under a pending registration.
        if (!_saving)
        {
            _cancelled();
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task RegisterAsync()
    {
        if (_saving)
        {
            return;
        }

        // Set synchronously before the first await, so a second invocation already returns at the
        // guard above.
        _saving = true;

        IsSaving = true;
        // Re-evaluates CanConfirm, which now fails on IsSaving.
        RegisterCommand.NotifyCanExecuteChanged();

        // The debt flag also requires OffersDebt. Currency, foreign amount and rate are sent only
        // when some money is refunded, and the foreign amount is the typed one for a split refund
        // and the computed one otherwise. The session switch is read live, at this moment.
        var request = new SaleReturnRequest(
            _sale.SaleId,
            Selected.Select(line => new SaleReturnRequestLine(line.SaleDetailId, line.QuantityToReturn, line.ReturnToStock)).ToList(),
            Option == RefundOption.Debt && OffersDebt,
            SaleReturns.MethodOf(MoneyOption),
            Split,
            Reason,
            _requiresOpenSession(),
            UserId,
            AuthorizedById,
            Split.MoneyAmount > 0m ? MoneyCurrency?.CurrencyCode : null,
            Split.MoneyAmount > 0m && MoneyCurrency.HasValue
                ? (ShowsSplitRefund ? SplitForeignAmount : ForeignRefundAmount)
                : null,
            Split.MoneyAmount > 0m ? MoneyCurrency?.ExchangeRate : null,
            _cashRounding,
            MoneyHanded,
            SplitMainCash);

        SaleReturnOutcome outcome;
        try
        {
            // The time passed to the query is UTC.
            outcome = await _query.RegisterAsync(request, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The return of sale {SaleId} (N.º {SaleNumber}) could not be registered", _sale.SaleId, _sale.Number);

            MessageBox.Show(
                $"No se pudo registrar la devolución. No se guardó nada.\n\nDetalle: {ex.Message}",
                "Devolución", MessageBoxButton.OK, MessageBoxImage.Error);

            // Both flags and the command state are reset, so the cashier can retry from the same
            // form.
            _saving = false;

            IsSaving = false;
            RegisterCommand.NotifyCanExecuteChanged();
            return;
        }

        // Any refusal other than NoOpenSession is reported as the sale or the customer's debt
        // having changed.
        if (!outcome.Succeeded)
        {
            MessageBox.Show(
                outcome.Refusal == SaleReturnRefusal.NoOpenSession
                    ? "La devolución no se registró porque no hay una caja abierta. Ábrela en Caja y vuelve a intentarlo."
                    : "La devolución no se registró porque la venta o la deuda del cliente cambiaron mientras la preparabas. Revisa lo que queda por devolver y vuelve a confirmar.",
                "Devolución", MessageBoxButton.OK, MessageBoxImage.Warning);

            // _saving and IsSaving stay set here and after success; the callback takes over the
            // form from this point.
            await _refused();
            return;
        }

        await _registered(outcome.Return);
    }

    /// <summary>
    /// Line changes alter Total and Completes, and through Total the split, so all money properties
    /// are refreshed as well.
    /// </summary>
    private void OnLinesChanged()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(SaleRoundingBackText));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowsNothingSelected));
        OnPropertyChanged(nameof(Completes));
        OnPropertyChanged(nameof(ConfirmText));
        OnPropertyChanged(nameof(ConfirmQuestion));
        OnMoneyChanged();
    }

    /// <summary>
    /// Re-raises every property derived from the refund choice, the typed amount or Total, plus
    /// both commands' CanExecute. A new derived property has to be added here to refresh.
    /// </summary>
    private void OnMoneyChanged()
    {
        OnPropertyChanged(nameof(Split));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(ProductsTotalText));
        OnPropertyChanged(nameof(ShowsRestMethod));
        OnPropertyChanged(nameof(RestLabel));
        OnPropertyChanged(nameof(Notice));
        OnPropertyChanged(nameof(CashRoundingText));
        OnPropertyChanged(nameof(ShowsSplitRefund));
        OnPropertyChanged(nameof(SplitRefundLabel));
        OnPropertyChanged(nameof(SplitRefundRate));
        OnPropertyChanged(nameof(SplitRefundRemainderText));
        OnPropertyChanged(nameof(Problem));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(ConfirmDetail));
        ConfirmCommand.NotifyCanExecuteChanged();
        RegisterCommand.NotifyCanExecuteChanged();
    }

    public bool ShowsNothingSelected => !HasSelection;

    public int ReasonMaxLength => 120;

    public int ReasonLength => Reason?.Length ?? 0;

    public string Problem
    {
        get
        {
            // Compares the live switch with the session state captured when the form opened;
            // RegisterAsync also sends the live switch to the query.
            if (_requiresOpenSession() && !_hasOpenSession)
            {
                return "No hay una caja abierta. Ábrela en Caja para registrar devoluciones.";
            }

            // Only the first selected line with a problem is named.
            if (Selected.FirstOrDefault(line => line.HasProblem) is { } line)
            {
                return $"{line.ProductName}: {line.Problem}";
            }

            // Checked last, so session and line problems show first.
            return SplitRefundProblem;
        }
    }

    public bool HasProblem => Problem is not null;

    /// <summary>
    /// Also raises ReasonLength, so a length counter follows typing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReasonLength))]
    private string reason;

    #region Which refunds this sale may offer

    private string Money(decimal amount) => ForeignMoney.MainText(_mainSymbol, amount, Culture);

    /// <summary>
    /// Debt takes part only when it is both chosen and offered. Split holds how much of Total goes
    /// to debt and how much is refunded as money.
    /// </summary>
    public RefundSplit Split => SaleReturns.Split(Total, _sale.CustomerBalance, Option == RefundOption.Debt && OffersDebt);

    /// <summary>
    /// Cash rounding applies only to main-currency cash; foreign currencies, card and transfer hand
    /// back the exact money part.
    /// </summary>
    private decimal MoneyHanded
        => MoneyCurrency.HasValue || MoneyOption != RefundOption.Cash
            ? Split.MoneyAmount
            : SaleReturns.CashHandedBack(Split.MoneyAmount, _cashRounding);

    /// <summary>
    /// Shows the signed difference between the cash handed back and the money owed, when rounding
    /// changed it.
    /// </summary>
    public string CashRoundingText
        => HasSelection && MoneyHanded != Split.MoneyAmount
            ? $"Redondeo del efectivo: {CashRounding.Signed(MoneyHanded - Split.MoneyAmount, Culture, _mainSymbol)}"
            : string.Empty;

    /// <summary>
    /// With Debt chosen, the money part uses the rest method.
    /// </summary>
    private RefundOption MoneyOption => Option == RefundOption.Debt ? RestOption : Option;

    /// <summary>
    /// The rest picker appears only when debt does not absorb the whole total.
    /// </summary>
    public bool ShowsRestMethod => Option == RefundOption.Debt && Split.MoneyAmount > 0m;

    public string RestLabel => $"El resto, {Money(Split.MoneyAmount)}, se lo devuelves en:";

    /// <summary>
    /// Main-currency and debt-only refunds describe the split, with the money part replaced by the
    /// rounded amount. A foreign refund describes the computed foreign amount. A split refund shows
    /// nothing until both the typed amount and its remainder are available.
    /// </summary>
    public string Notice => !HasSelection || Total <= 0m
        ? string.Empty
        : MoneyCurrency is not { } mixed || Split.MoneyAmount == 0m
            ? SaleReturns.DescribeWithSymbol(Split with { MoneyAmount = MoneyHanded },
                _sale.CustomerBalance, MoneyOption, _mainSymbol, Culture)
            : !ShowsSplitRefund
                ? SaleReturns.DescribeForeign(Split, _sale.CustomerBalance, mixed, ForeignRefundAmount, _mainSymbol, Culture, null)
                : SplitMainCash is { } mainCash && SplitForeignAmount is { } foreign
                    ? SaleReturns.DescribeForeign(Split, _sale.CustomerBalance, mixed, foreign, _mainSymbol, Culture, mainCash)
                    : string.Empty;
    #endregion
}
