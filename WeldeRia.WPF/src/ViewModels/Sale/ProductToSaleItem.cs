using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System.Globalization;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Sale;

public partial class ProductToSaleItem : ObservableObject
{
    private readonly SaleCartStore _cart;
    private readonly SettingsStore _settingsStore;
    private readonly AlertNotifications _alerts;
    private const string RootDialogIdentifier = "RootDialog";

    /// <summary>
    /// A cart line that reads the sale settings and reports its refusals as alerts; the callers set
    /// <see cref="Product" /> and the line's values in the object initializer.
    /// </summary>
    public ProductToSaleItem(SaleCartStore cart, SettingsStore settingsStore, AlertNotifications alerts)
    {
        _cart = cart;
        _settingsStore = settingsStore;
        _alerts = alerts;
    }

    [ObservableProperty]
    private int productId;

    public required Product Product;

    [ObservableProperty]
    private string productName;

    private decimal? quantity;

    // True for "Producto varios", which has no product to look up.
    public bool IsMiscellaneous { get; init; }

    /// <summary>
    /// Hidden while a notice is shown, and when the name is still the default one.
    /// </summary>
    public bool ShowsMiscellaneousTag => 
        IsMiscellaneous 
        && !HasLineNotice 
        && ProductName != "Producto varios";

    // How much of the product is on this ticket. Empty when cleared or held without one,
    // so "on hold" means the same as "no quantity".
    public decimal? Quantity
    {
        get => quantity;
        set
        {
            // Clears the amount first so that every edit through this setter, cell or buttons,
            // turns the line into a plain quantity line. Without it a stale amount would keep
            // overriding LineTotal and GrossLineTotal after the cashier typed a new quantity.
            AmountAsked = null;
            // Goes through SetProperty, not the generated setter, because the amount has to be
            // cleared before listeners see the new quantity.
            SetProperty(ref quantity, value);
            NotifyQuantityDependencies();
        }
    }

    // What the cashier said at the register ("Agrega $ 1.500"). Kept, not
    // just the result, so a price refresh can derive the quantity from the
    // same amount.
    public decimal? AmountAsked { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBulk), nameof(IsUnit))]
    private SoldBy soldBy;

    // How many remain.
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsChargeable),
        nameof(LineNotice),
        nameof(HasLineNotice),
        nameof(ShowsWholesaleTag),
        nameof(ShowsDiscountTag),
        nameof(ShowsChangedPriceTag))]
    [NotifyCanExecuteChangedFor(nameof(UpQuantityCommand))]
    private decimal stock;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(StockRule),
        nameof(IsChargeable),
        nameof(LineNotice),
        nameof(HasLineNotice),
        nameof(ShowsWholesaleTag),
        nameof(ShowsDiscountTag),
        nameof(ShowsChangedPriceTag),
        nameof(ShowsStock))]
    [NotifyCanExecuteChangedFor(nameof(UpQuantityCommand))]
    private bool tracksStock;

    [ObservableProperty]
    private decimal? _changedPrice;

    [ObservableProperty]
    private int? _priceChangeAuthorizedById;

    [ObservableProperty]
    private LineDiscount? discount;

    public bool IsBulk => SoldBy == SoldBy.Bulk;
    public bool IsUnit => SoldBy == SoldBy.Unit;

    // Shown by the Cantidad column. Blank while on hold, so nothing
    // changed in the cell until the cashier commits a valid value.
    public string QuantityText =>
        Quantity is { } q
            ? QuantityInput.Render(q, CultureInfo.CurrentCulture) : string.Empty;

    // Why this line can't be charged, named in the Cantidad column. Empty
    // when all is well.
    public string LineNotice =>
        CartQuantity.DescribeProblem(Quantity, Stock, SoldBy, null, StockRule);

    public bool HasLineNotice => LineNotice.Length > 0;

    public StockRule StockRule =>
        StockRules.For(TracksStock, _settingsStore.AllowSellingWithoutStock);

    public bool ShowsStock => TracksStock && !HasLineNotice;

    // Whether Pay charges this line.
    public bool IsChargeable =>
        CartQuantity.IsChargeable(Quantity, Stock, SoldBy, StockRule);

    // Unchanged, Wholesale Price can apply.
    public decimal UnchangedPrice =>
        SalePricing.ResolveUnitPrice(Product, Quantity, _settingsStore.WholesalePolicy);

    /// <summary>
    /// A price set by hand wins over the list or wholesale price.
    /// </summary>
    public decimal RegularPrice => ChangedPrice ?? UnchangedPrice;

    /// <summary>Whether a price set by hand is in force on this line.</summary>
    public bool HasChangedPrice => ChangedPrice is not null;

    public bool CanChangePrice => ChangedPriceRule.CanChange(IsMiscellaneous, AmountAsked);

    public bool ShowsChangedPriceTag => HasChangedPrice && !HasLineNotice;

    public string ChangedPriceToolTip =>
        ChangedPriceRule.ListPriceText(Product.UnitPrice, CultureInfo.CurrentCulture);

    public string? ChangePriceDisabledToolTip =>
        IsMiscellaneous
            ? "El precio de \"Producto varios\" se escribe al agregarlo."
            : null;

    // Clears the authorization along with the price.
    public void SetChangedPrice(decimal? price, int? authorizedById)
    {
        // A price and its authorization are stored together. Clearing the price always clears the
        // authorizer, even if an id is passed.
        PriceChangeAuthorizedById = price is null ? null : authorizedById;
        ChangedPrice = price;
    }

    // What each unit costs once the line's discount is applied.
    public decimal Price =>
        Discounts.DiscountedUnitPrice(RegularPrice, AppliedDiscount);

    // Discounts apply to a quantity. An amount sold never carries one.
    private LineDiscount? AppliedDiscount =>
        AmountAsked.HasValue ? null : Discount;

    public bool CanTakeDiscount => !AmountAsked.HasValue;

    // What the context-menu entry and the cell's tooltip say.
    public string DiscountButtonToolTip => CanTakeDiscount
        ? "Cambiar precio o dar descuento"
        : "Se vendió por importe: usa el descuento a toda la venta (F4)";

    // What the line charged before any discount.
    public decimal GrossLineTotal =>
        AmountAsked ?? SalePricing.RoundMoney((Quantity ?? 0m) * RegularPrice);

    /// <summary>
    /// Zero for an amount sold, because both totals are the amount then.
    /// </summary>
    public decimal LineDiscountAmount => GrossLineTotal - LineTotal;

    public bool HasDiscount => LineDiscountAmount > 0m;

    public string DiscountTag =>
        Discounts.LineLabel(AppliedPercentage, AppliedDiscount?.Name, IsBulk, CultureInfo.CurrentCulture)
        + ": −"
        + MoneyDisplayService.Text(LineDiscountAmount, CultureInfo.CurrentCulture);

    public string DiscountToolTip
    {
        get
        {
            var culture = CultureInfo.CurrentCulture;
            var symbol = MoneyDisplayService.MainSymbol;

            return
                $"{Discounts.EachPrice(RegularPrice, IsBulk, culture, symbol)} pasa a {Discounts.EachPrice(Price, IsBulk, culture, symbol)}. " +
                $"La línea pasa de {MoneyDisplayService.Text(GrossLineTotal, culture)} a {MoneyDisplayService.Text(LineTotal, culture)}.";
        }
    }

    // Set only for a percentage discount. Null for a fixed amount.
    private decimal? AppliedPercentage =>
        AppliedDiscount?.Kind == LineDiscountKind.Percentage
            ? AppliedDiscount.Value
            : null;

    public bool ShowsDiscountTag => HasDiscount && !HasLineNotice;

    /// <summary>
    /// A changed price switches off the wholesale tag even if the quantity reaches the tier.
    /// </summary>
    public bool IsWholesale =>
        !HasChangedPrice
        && SalePricing.IsWholesaleApplied(Product, Quantity, _settingsStore.WholesalePolicy);

    public bool ShowsWholesaleTag => IsWholesale && !HasLineNotice;

    // An amount keyed in is charged as is, not Quantity × price.
    public decimal LineTotal =>
        AmountAsked is { } amount
            ? amount
            : Quantity is not { } quantity
            ? 0m
            : Discounts.DiscountedLineTotal(quantity, RegularPrice, AppliedDiscount);

    // Takes the current product values and reports whether the name, the
    // prices (unless changed by hand) or the Sold By rule changed.
    public bool RefreshProduct(CartProductSnapshot current)
    {
        // A name, Sold By or tracking change always counts. Price fields only count while no price
        // was set by hand, since a changed price hides them.
        var priceChanged =
            !string.Equals(ProductName, current.ProductName, StringComparison.Ordinal)
            || (!HasChangedPrice
             && (Product.UnitPrice != current.UnitPrice
              || Product.WholesalePrice != current.WholesalePrice
              || Product.WholesaleMinQuantity != current.WholesaleMinQuantity))
            || Product.SoldBy != current.SoldBy;

        Product.ProductName = current.ProductName;
        Product.UnitPrice = current.UnitPrice;
        Product.WholesalePrice = current.WholesalePrice;
        Product.WholesaleMinQuantity = current.WholesaleMinQuantity;
        // Stock, status and tracking are copied but don't count as a price change.
        Product.Stock = current.Stock;
        Product.Status = current.IsActive;
        Product.SoldBy = current.SoldBy;
        Product.TracksStock = current.TracksStock;

        ProductName = current.ProductName;
        Stock = current.Stock;
        SoldBy = current.SoldBy;
        TracksStock = current.TracksStock;

        // A line sold by amount keeps its amount and rederives the quantity from current prices.
        // For example, 1500 asked at a new unit price of 3000 becomes 0.5 if no wholesale tier
        // applies. If the product is no longer bulk, an amount has no meaning, so it is dropped
        // and the old quantity stays.
        if (AmountAsked is { } amount)
        {
            if (current.SoldBy == SoldBy.Bulk)
                quantity = SalePricing.QuantityForAmount(
                    amount,
                    current.UnitPrice,
                    SalePricing.TierFor(Product, _settingsStore.WholesalePolicy));
            else
                AmountAsked = null;
        }

        // Raised by hand because the field was written without notification. It runs whether or
        // not the quantity changed, so totals also pick up new prices.
        OnPropertyChanged(nameof(Quantity));
        NotifyQuantityDependencies();
        return priceChanged;
    }

    [RelayCommand]
    private void RemoveProductToSale() => _cart.Remove(this);

    public void SetBulkQuantity(BulkQuantityResult result)
    {
        AmountAsked = result.AmountAsked;
        // Uses SetProperty with the field so that the amount set on the line above survives; the
        // Quantity setter would null it.
        SetProperty(ref quantity, result.Quantity, nameof(Quantity));
        // An amount sold carries no line discount or changed price, so both are dropped. This
        // keeps LineTotal equal to the amount keyed in.
        if (AmountAsked is not null && Discount is not null)
            Discount = null;
        if (AmountAsked is not null)
            SetChangedPrice(null, null);

        NotifyQuantityDependencies();
    }

    [RelayCommand]
    private Task EditBulkQuantity() => ReviseBulkQuantityAsync();

    // Unit and miscellaneous lines change quantity and price in their cells.
    public async Task<bool> ReviseBulkQuantityAsync()
    {
        // Returns false while another dialog is open on the root host, so a second prompt is not
        // stacked on it.
        if (!IsBulk || DialogHost.IsDialogOpen(RootDialogIdentifier))
            return false;

        // Null when the line is on hold, so the prompt starts empty rather than at zero.
        var initial = Quantity is null ? null : new BulkQuantityResult(Quantity.Value, AmountAsked);
        var result = await BulkQuantityPrompt.AskAsync(
            RootDialogIdentifier,
            ProductName,
            Product.UnitPrice,
            Stock,
            _settingsStore.CurrencySymbol,
            initial,
            SalePricing.TierFor(Product, _settingsStore.WholesalePolicy),
            StockRule);

        if (result is null)
            return false;

        // Only when stock is tracked but selling without stock is allowed. The rule itself is
        // enforced by the prompt.
        if (StockRule == StockRule.MayGoNegative && result.Quantity > Stock)
            _cart.ConfirmSellingWithoutStock(ProductId);

        SetBulkQuantity(result);
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanIncreaseQuantity))]
    private async Task UpQuantity()
    {
        // On hold counts as zero, so the first press gives 1.
        var wanted = Quantity is null ? 1m : Quantity.Value + 1m;

        // Asks once per product per cart. After ConfirmSellingWithoutStock records the product,
        // later presses go past stock without a prompt.
        if (StockRule == StockRule.MayGoNegative
            && wanted > Stock
            && !_cart.SoldWithoutStock.Contains(ProductId))
        {
            // With a dialog already open, the press is ignored rather than raising the quantity
            // unconfirmed.
            if (DialogHost.IsDialogOpen(RootDialogIdentifier))
                return;

            // The last argument is the resulting shortfall, negative when the wanted amount
            // exceeds stock. For example, with stock 2 and wanted 3 it is −1.
            if (!await StockConfirmationPrompt.AskToAddAsync(
                    RootDialogIdentifier, _alerts, ProductName, Stock, Stock - wanted))
                return;

            _cart.ConfirmSellingWithoutStock(ProductId);
        }

        Quantity = wanted;
    }

    private bool CanIncreaseQuantity() => CartQuantity.CanIncrease(Quantity, Stock, StockRule);
    

    [RelayCommand(CanExecute = nameof(CanDecreaseQuantity))]
    private void DownQuantity() => Quantity = Quantity is null ? 1m : Quantity - 1;

    private bool CanDecreaseQuantity() => CartQuantity.CanDecrease(Quantity);

    partial void OnChangedPriceChanged(decimal? value) => NotifyQuantityDependencies();

    /// <summary>
    /// The authorizer changes no displayed value here, but the cart must still recompute.
    /// </summary>
    partial void OnPriceChangeAuthorizedByIdChanged(int? value) => _cart.Recalculate();

    partial void OnDiscountChanged(LineDiscount? value) => NotifyQuantityDependencies();

    /// <summary>
    /// The list of derived properties kept in step by hand, since none of them raise on their own.
    /// Any new property computed from quantity, price or discount must be added here. It ends with
    /// the cart recalculation so ticket totals follow.
    /// </summary>
    private void NotifyQuantityDependencies()
    {
        OnPropertyChanged(nameof(QuantityText));
        OnPropertyChanged(nameof(LineTotal));
        OnPropertyChanged(nameof(GrossLineTotal));
        OnPropertyChanged(nameof(LineDiscountAmount));
        OnPropertyChanged(nameof(HasDiscount));
        OnPropertyChanged(nameof(DiscountTag));
        OnPropertyChanged(nameof(DiscountToolTip));
        OnPropertyChanged(nameof(CanTakeDiscount));
        OnPropertyChanged(nameof(DiscountButtonToolTip));
        OnPropertyChanged(nameof(RegularPrice));
        OnPropertyChanged(nameof(UnchangedPrice));
        OnPropertyChanged(nameof(CanChangePrice));
        OnPropertyChanged(nameof(HasChangedPrice));
        OnPropertyChanged(nameof(ShowsChangedPriceTag));
        OnPropertyChanged(nameof(ChangedPriceToolTip));
        OnPropertyChanged(nameof(Price));
        OnPropertyChanged(nameof(IsWholesale));
        OnPropertyChanged(nameof(ShowsWholesaleTag));
        OnPropertyChanged(nameof(ShowsDiscountTag));
        OnPropertyChanged(nameof(IsChargeable));
        OnPropertyChanged(nameof(LineNotice));
        OnPropertyChanged(nameof(HasLineNotice));
        OnPropertyChanged(nameof(ShowsStock));
        OnPropertyChanged(nameof(ShowsMiscellaneousTag));
        DownQuantityCommand.NotifyCanExecuteChanged();
        UpQuantityCommand.NotifyCanExecuteChanged();
        _cart.Recalculate();
    }
}
