using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// Asks how much of a product to put on a line. The cashier either
/// types the quantity, or types the amount and lets the app work out how much
/// that pays for — the two boxes keep each other up to date, so the
/// wholesale price, which depends on the quantity, is always reflected.
///
/// What it means to have too little in stock is decided by how the sale line
/// works (see <see cref="StockRule"/>). Accept is withheld only when the
/// product cannot be sold at all — a quantity CartQuantity refuses.
/// </summary>
public partial class BulkQuantityDialogViewModel : ObservableObject
{
    /// <summary>
    /// Set while one box writes the other, so the change it causes is taken as a sync and not as a
    /// new entry that would flip which box the cashier typed in.
    /// </summary>
    private bool _isSynchronizing;
    private bool _enteredByAmount;
    private readonly string _dialogIdentifier;

    public BulkQuantityDialogViewModel(string dialogIdentifier, string productName, decimal unitPrice, decimal stock, string currencySymbol, BulkQuantityResult? current, WholesaleTier? wholesale, StockRule stockRule)
    {
        _dialogIdentifier = dialogIdentifier;
        ProductName = productName;
        UnitPrice = unitPrice;
        Stock = stock;
        StockRule = stockRule;
        CurrencySymbol = currencySymbol;
        Wholesale = wholesale;

        // Opening on an existing line writes the fields straight, so no change handler runs and
        // the remembered way of entry is restored as it was.
        if (current is not null)
        {
            _isSynchronizing = true;
            quantity = current.Quantity;
            // A typed amount is kept as typed; otherwise it is recomputed from the quantity so
            // wholesale pricing shows in the box.
            amount = current.AmountAsked ?? AmountFor(current.Quantity);
            _enteredByAmount = current.AmountAsked.HasValue;
            _isSynchronizing = false;
        }
    }

    public string ProductName { get; }
    public decimal UnitPrice { get; }
    public decimal Stock { get; }
    public StockRule StockRule { get; }

    /// <summary>
    /// Whether this product's stock is tracked at all — it is not for a
    /// sale line that works without one, so its stock is not shown beside
    /// the price.
    /// </summary>
    public bool ShowsStock => StockRule != StockRule.Untracked;

    public string CurrencySymbol { get; }
    public WholesaleTier? Wholesale { get; }

    public string PriceText => "Precio: " + CurrencySymbol + " " + UnitPrice.ToString("N2", CultureInfo.CurrentCulture);

    public string WholesaleText
    {
        get
        {
            if (Wholesale is not { } tier)
            {
                return string.Empty;
            }
            return $"Por mayor desde {QuantityInput.Render(tier.MinQuantity, CultureInfo.CurrentCulture)}: {CurrencySymbol} {tier.Price.ToString("N2", CultureInfo.CurrentCulture)}";
        }
    }

    /// <summary>
    /// Whether the quantity being entered has reached the wholesale tier,
    /// so the dialog can show where that leaves the unit price.
    /// </summary>
    public bool ShowsWholesaleTag => Wholesale is { } tier && Quantity is { } chosen && chosen > 0 && chosen >= tier.MinQuantity && !HasProblem;

    public string StockText => "Stock: " + QuantityInput.Render(Stock, CultureInfo.CurrentCulture);

    public string AmountHint => "Importe (" + CurrencySymbol + ")";

    /// <summary>
    /// Says, before the confirmation asks it, what selling this much will
    /// do to the stock — only where going past what there is is allowed at
    /// all and the quantity is already in a form that can be sold.
    /// </summary>
    public string StockNotice
    {
        get
        {
            if (StockRule != StockRule.MayGoNegative || HasProblem || Quantity is not { } chosen || chosen <= Stock)
            {
                return string.Empty;
            }
            return StockConfirmation.AddingConsequence(Stock - chosen, CultureInfo.CurrentCulture);
        }
    }

    public bool HasStockNotice => StockNotice.Length > 0;

    /// <summary>What Accept says it will do — the same sale, said so it is not a surprise.</summary>
    public string AcceptLabel => HasStockNotice ? "AGREGAR DE TODAS FORMAS" : "ACEPTAR";

    /// <summary>
    /// Why the current quantity cannot be kept, empty when it can be kept as
    /// it stands — what the sale rule says of the quantity, or, when an
    /// amount was typed that pays for none of the product, that the amount
    /// is too low.
    /// </summary>
    public string Problem
    {
        get
        {
            // A null quantity is not zero, so an empty box still goes to the sale rule; only a
            // quantity of exactly zero can be the "amount too low" case.
            if (Quantity != 0m)
            {
                return CartQuantity.DescribeProblem(Quantity, Stock, SoldBy.Bulk, null, StockRule);
            }

            // Zero reached by typing the quantity is not reported here; Accept stays withheld by
            // CartQuantity instead.
            if (!_enteredByAmount)
            {
                return string.Empty;
            }

            return "El importe es demasiado bajo para este precio";
        }
    }

    public bool HasProblem => Problem.Length > 0;

    /// <summary>
    /// Whether Accept may be pressed — and, as Accept is pressed, whether it
    /// still may be. Once it is pressed the dialog closes with what the
    /// boxes hold, so it cannot be pressed a second time.
    /// </summary>
    public bool CanAccept => !_acceptPressed
        && CartQuantity.IsChargeable(Quantity, Stock, SoldBy.Bulk, StockRule);

    /// <summary>What Accept closes the dialog with.</summary>
    public BulkQuantityResult? Result
    {
        get
        {
            if (!CartQuantity.IsChargeable(Quantity, Stock, SoldBy.Bulk, StockRule))
            {
                return null;
            }

            // Safe to unwrap: IsChargeable above has accepted this quantity, so it has a value.
            var quantity = Quantity!.Value;
            // The typed amount travels with the result only when it was the amount that was
            // entered, so the line charges that figure rather than a recomputed one.
            return new BulkQuantityResult(quantity, _enteredByAmount ? Amount : null);
        }
    }

    /// <summary>
    /// Wholesale applies by quantity, so the unit price is chosen for this quantity first; for
    /// example 3 at a tier price of 10 gives 30.00.
    /// </summary>
    private decimal AmountFor(decimal quantity) => SalePricing.RoundMoney(quantity * SalePricing.UnitPriceFor(UnitPrice, Wholesale, quantity));

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    [NotifyPropertyChangedFor(nameof(CanAccept))]
    [NotifyPropertyChangedFor(nameof(Result))]
    [NotifyPropertyChangedFor(nameof(ShowsWholesaleTag))]
    [NotifyPropertyChangedFor(nameof(StockNotice))]
    [NotifyPropertyChangedFor(nameof(HasStockNotice))]
    [NotifyPropertyChangedFor(nameof(AcceptLabel))]
    private decimal? quantity;

    partial void OnQuantityChanged(decimal? value)
    {
        if (_isSynchronizing)
        {
            return;
        }

        // Typing a quantity makes the quantity the source again, so any earlier typed amount is
        // dropped from the result.
        _enteredByAmount = false;
        _isSynchronizing = true;
        // An empty quantity clears the amount to zero.
        Amount = value is { } chosen ? AmountFor(chosen) : 0m;
        _isSynchronizing = false;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Result))]
    private decimal amount;

    partial void OnAmountChanged(decimal value)
    {
        if (_isSynchronizing)
        {
            return;
        }

        _enteredByAmount = true;
        _isSynchronizing = true;
        // Zero amount leaves the quantity empty rather than asking pricing for a quantity of
        // nothing.
        Quantity = value != 0 ? SalePricing.QuantityForAmount(value, UnitPrice, Wholesale) : null;
        _isSynchronizing = false;
        // Raised by hand after the flag is cleared: Problem reads _enteredByAmount, which changed
        // after Quantity's own notifications, and an unchanged quantity raises none at all.
        OnPropertyChanged(nameof(Problem));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(Result));
        OnPropertyChanged(nameof(StockNotice));
        OnPropertyChanged(nameof(HasStockNotice));
        OnPropertyChanged(nameof(AcceptLabel));
    }

    /// <summary>True once Accept has been pressed: from then on the dialog
    /// is closing and Accept may not be pressed again.</summary>
    private bool _acceptPressed;

    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept()
    {
        // Set before closing so a second press arriving while the dialog closes finds CanAccept
        // false.
        _acceptPressed = true;
        // CanAccept has just changed, so the command has to ask it again.
        AcceptCommand.NotifyCanExecuteChanged();
        DialogHost.Close(_dialogIdentifier, Result);
    }
}
