/*
 * Runs the sale screen: it filters a product catalogue held in memory, adds lines to a shared cart
 * store, keeps held tickets as tabs, searches customers as the cashier types, and gates discounts,
 * price changes and checkout. ScaffoldViewModel loads in a fixed order, and tickets must load
 * after the catalogue because rebuilt lines are looked up in it. Most displayed values read
 * straight from the cart, so OnCartChanged re-announces them whenever the cart raises Changed. The
 * catalogue filter and the customer search each delay work until typing pauses. Each keeps its
 * latest token source in a field, compared by reference so an outdated run never clears a newer
 * one's state.
 */
namespace WeldeRia.WPF.ViewModels.Sale;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Products;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Discounts;
using WeldeRia.EntityFramework.Queries.Sale;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Printing;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.Views.Sale;

public partial class SaleViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Reads and writes go through the cart store with no backing field, so the change notice for
    /// this property comes from OnCartChanged.
    /// </summary>
    public Customer? SelectedCustomer
    {
        get => _cart.SelectedCustomer;
        set => _cart.SetCustomer(value);
    }

    public bool IsGeneralCustomer
    {
        get => _cart.IsGeneralCustomer;
        // Switching either way cancels a customer search still in flight and closes the suggestion
        // list. Switching to a specific customer empties the box without it counting as typing.
        set
        {
            if (_cart.IsGeneralCustomer == value) return;
            _cart.SetGeneralCustomer(value);
            CancelCustomerSearch();
            CloseCustomerSuggestions();
            if (!value) SetCustomerSearchTextInternally(string.Empty);
        }
    }

    public Visibility SpecificCustomerVisibility =>
        IsGeneralCustomer ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Visible when the cart has no lines, so the view can show its empty placeholder.
    /// </summary>
    public Visibility IsSaleListEmpty =>
        _cart.IsEmpty ? Visibility.Visible : Visibility.Collapsed;

    public ObservableCollection<ProductToSaleItem> ProductsToSale => _cart.Lines;

    public decimal TotalSalePrice => _cart.TotalSalePrice;

    public decimal Subtotal => _cart.Subtotal;

    /// <summary>
    /// A discount can be set and still read false here when it works out to zero.
    /// </summary>
    public bool HasSaleDiscount => _cart.DiscountAmount > 0m;

    public string SaleDiscountLabel
    {
        get
        {
            // With no discount the label is empty. Only a percentage discount passes its value, so
            // other kinds get a label without a figure.
            if (_cart.Discount is not { } discount) return string.Empty;
            var percentage = discount.Kind == SaleDiscountKind.Percentage ? discount.Value : (decimal?)null;
            return Discounts.SaleLabel(percentage, discount.Name);
        }
    }

    /// <summary>
    /// With currency "$" and an amount of 12.5 under a culture using a period for decimals, this
    /// gives "−$ 12.50".
    /// </summary>
    public string SaleDiscountText => "−" + FormatMoney(_cart.DiscountAmount);

    /// <summary>
    /// Every command checks whether a dialog is already open on this host before doing anything, so
    /// a second dialog is never stacked over the first.
    /// </summary>
    private const string RootDialogIdentifier = "RootDialog";

    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// Read live from the settings store on each access, not copied at construction.
    /// </summary>
    public bool AllowsMiscellaneousProducts => _settingsStore.AllowMiscellaneousProducts;
    private readonly DialogService _dialogService;
    private readonly CashRegisterStore _cashRegisterStore;
    private readonly CashRegisterService _cashRegisterService;
    private readonly SaleCartStore _cart;
    private readonly SaleScreenStore _saleScreen;
    private readonly CustomerLookupQuery _customerLookupQuery;
    private readonly CartStockQuery _cartStockQuery;
    private readonly LicenseStore _licenseStore;
    private readonly ProductSelectionQuery _productSelectionQuery;
    private readonly CrudService _crudService;
    private readonly AlertNotifications _alerts;
    private readonly SavedDiscountQuery _savedDiscountQuery;
    private readonly HeldSaleQuery _heldSaleQuery;
    private readonly TicketAutosave _autosave;
    private readonly CashDrawerService _drawer;
    private readonly AuthorizationService _authorization;

    /// <summary>
    /// Filled by SearchCustomersAsync and emptied by CloseCustomerSuggestions.
    /// </summary>
    public ObservableCollection<Customer> CustomerSuggestions { get; } = [];

    /// <summary>
    /// A query runs only once the cashier has stopped typing for 275 ms, and returns at most 10
    /// customers.
    /// </summary>
    private static readonly TimeSpan CustomerSearchDelay = TimeSpan.FromMilliseconds(275);
    private const int MaximumCustomerSuggestions = 10;

    [ObservableProperty]
    private string? customerSearchText;

    [ObservableProperty]
    private bool isCustomerSuggestionsOpen;

    [ObservableProperty]
    private bool isSearchingCustomers;

    [ObservableProperty]
    private bool hasNoCustomerSuggestions;

    // Reacts to the cashier's typing only; restoring the selected person's name must not count
    // as typing, or opening a sale would search and reopen the suggestion list.
    private bool _isSettingCustomerSearchTextInternally;
    /// <summary>
    /// The token source of the newest customer search, or null when none is pending.
    /// SearchCustomersAsync compares it by reference to learn whether its own search is still the
    /// current one.
    /// </summary>
    private CancellationTokenSource? _customerSearchCancellation;

    /// <summary>
    /// Starts true and turns false only at the end of ScaffoldViewModel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContentVisibility))]
    private bool isLoading = true;

    public bool ContentVisibility => !IsLoading;

    public string Currency { get; }

    /// <summary>
    /// Set only by RefreshCashRegisterStateAsync. Each change re-evaluates the checkout command and
    /// its tooltip.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenConfirmCheckoutDialogCommand))]
    [NotifyPropertyChangedFor(nameof(CheckoutToolTip))]
    private bool isCashRegisterRequiredAndClosed;

    /// <summary>
    /// Every product the query returned. The grid shows it through CatalogView, and PassesFilter
    /// decides what is visible.
    /// </summary>
    private readonly ObservableCollection<SaleCatalogItem> _catalog = [];

    public ObservableCollection<SaleCategoryChip> Categories { get; } = [];

    [ObservableProperty]
    private SaleCategoryChip? selectedCategory;

    [ObservableProperty]
    private string searchText = string.Empty;

    // Products by normalized barcode, for the Enter key.
    private Dictionary<string, SaleCatalogItem> _byCode = new(ProductBarcode.CodeComparer);

    // What the grid's filter is showing. The text moves on every keystroke and the grid
    // waits until the cashier stops, so the two differ for a moment. Only the filter and
    // the Enter key read this.
    private string _shownTerm = string.Empty;
    /// <summary>
    /// The pending delayed refresh, or null when none is waiting. It is cleared by whichever of the
    /// refresh or the cancel gets there first.
    /// </summary>
    private CancellationTokenSource? _catalogFilterCancellation;
    /// <summary>
    /// Shorter than the customer delay, so the grid follows typing closely.
    /// </summary>
    private static readonly TimeSpan CatalogFilterDelay = TimeSpan.FromMilliseconds(150);

    [ObservableProperty]
    private bool isGalleryViewActive = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCatalogNotice))]
    private string catalogNotice = string.Empty;

    /// <summary>
    /// Any non-empty notice shows. Report sets it and each edit of the search text clears it.
    /// </summary>
    public bool HasCatalogNotice => CatalogNotice.Length > 0;

    [ObservableProperty]
    private bool hasNoResults;

    public ObservableCollection<SaleTabViewModel> Tabs { get; } = [];
    /// <summary>
    /// The tickets last read from the store. If a read fails the previous list stays, and the tabs
    /// are rebuilt from it.
    /// </summary>
    private List<HeldSale> _tickets = [];
    /// <summary>
    /// The tab whose ticket is bound to the cart, or null if no ticket in the list matches.
    /// </summary>
    private SaleTabViewModel? _currentTab;
    /// <summary>
    /// Turns true after the first ReloadTabsAsync. Until then no new ticket can be opened and cart
    /// changes leave the tabs alone.
    /// </summary>
    private bool _tabsLoaded;
    // Opening a ticket fills the cart line by line, and every line fires Changed on the way;
    // updating the tabs from inside that loop would be wrong.
    private bool _changingTicket;
    /// <summary>
    /// Blocks a second drawer request while the first is still waiting for authorization.
    /// </summary>
    private bool _openingDrawer;

    public event Action? FocusSearchRequested;
    public event Action? FocusResultsRequested;
    public ListCollectionView CatalogView { get; }

    /// <summary>
    /// Subscribes to three store events that Dispose unsubscribes from, and attaches the filter
    /// before any product is loaded.
    /// </summary>
    public SaleViewModel(SettingsStore settingsStore, DialogService dialogService, CashRegisterStore cashRegisterStore, CashRegisterService cashRegisterService, SaleCartStore cart, SaleScreenStore saleScreen, CustomerLookupQuery customerLookupQuery, CartStockQuery cartStockQuery, LicenseStore licenseStore, ProductSelectionQuery productSelectionQuery, CrudService crudService, AlertNotifications alerts, SavedDiscountQuery savedDiscountQuery, HeldSaleQuery heldSaleQuery, TicketAutosave autosave, AuthorizationService authorization, CashDrawerService drawer)
    {
        _authorization = authorization;
        _drawer = drawer;
        _settingsStore = settingsStore;
        _dialogService = dialogService;
        _cashRegisterStore = cashRegisterStore;
        _cashRegisterService = cashRegisterService;
        _cart = cart;
        _saleScreen = saleScreen;
        _customerLookupQuery = customerLookupQuery;
        _cartStockQuery = cartStockQuery;
        _productSelectionQuery = productSelectionQuery;
        _crudService = crudService;
        _alerts = alerts;
        _savedDiscountQuery = savedDiscountQuery;
        _heldSaleQuery = heldSaleQuery;
        _autosave = autosave;
        _licenseStore = licenseStore;
        _licenseStore.LicenseChanged += OnLicenseChanged;

        _cart.Changed += OnCartChanged;
        _cart.DiscountDropped += OnSaleDiscountDropped;

        // WPF's default view over an ObservableCollection is a ListCollectionView, which the cast
        // relies on; Count and GetItemAt come from it.
        CatalogView = (ListCollectionView)CollectionViewSource.GetDefaultView(_catalog);
        CatalogView.Filter = PassesFilter;

        Currency = _settingsStore.CurrencySymbol;
        // Any stored layout other than List opens in gallery view.
        IsGalleryViewActive = _saleScreen.CatalogLayout != SaleCatalogLayout.List;
    }

    /// <summary>
    /// A typed term searches the whole catalogue and ignores the category chip. Only with an empty
    /// term does the chip filter, and a null chip shows everything. So with a category chip
    /// selected and a term typed, matching products from other categories still show.
    /// </summary>
    private bool PassesFilter(object item)
    {
        if (item is not SaleCatalogItem product) return false;
        if (_shownTerm.Length > 0)
        {
            return SaleSearch.Matches(product.ProductName, product.Barcode, _shownTerm);
        }

        return SelectedCategory == null || SelectedCategory.Holds(product);
    }

    /// <summary>
    /// Cancels any delayed refresh first, so a timer that fires later does not redraw a second
    /// time. HasNoResults stays false while the catalogue itself is empty, so an empty store is not
    /// reported as a failed search.
    /// </summary>
    private void RefreshCatalogView()
    {
        CancelPendingCatalogFilter();
        _shownTerm = SearchText?.Trim() ?? string.Empty;
        CatalogView.Refresh();
        HasNoResults = CatalogView.Count == 0 && _catalog.Count > 0;
    }

    /// <summary>
    /// Runs unawaited. Each call makes its own token source and publishes it, so the next keystroke
    /// or an immediate refresh can cancel it.
    /// </summary>
    private async void RefreshCatalogViewAfterPause()
    {
        var cancellation = new CancellationTokenSource();
        _catalogFilterCancellation = cancellation;
        try
        {
            await Task.Delay(CatalogFilterDelay, cancellation.Token);
            // Covers a cancel that lands after the delay finished but before this continuation
            // ran.
            cancellation.Token.ThrowIfCancellationRequested();
            RefreshCatalogView();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // A newer call may already have replaced the field, so it is cleared only if it still
            // holds this call's source.
            if (ReferenceEquals(_catalogFilterCancellation, cancellation))
                _catalogFilterCancellation = null;
            cancellation.Dispose();
        }
    }

    // The grid waits until the cashier stops typing, so the word sitting in the box can be
    // further along than what it is showing. Called right before Enter acts on that box;
    // does nothing when the two already agree.
    private void CatchUpWithSearch()
    {
        if (SaleSearch.WhenToRedraw(_shownTerm, SearchText) != CatalogRedraw.None)
            RefreshCatalogView();
    }

    /// <summary>
    /// The field is cleared before cancelling. The cancelled task's finally then sees a different
    /// reference and leaves the field alone, and that task disposes its own source.
    /// </summary>
    private void CancelPendingCatalogFilter()
    {
        var cancellation = _catalogFilterCancellation;
        _catalogFilterCancellation = null;
        cancellation?.Cancel();
    }

    /// <summary>
    /// A chip change redraws at once, with no delay.
    /// </summary>
    partial void OnSelectedCategoryChanged(SaleCategoryChip? value)
    {
        RefreshCatalogView();
    }

    /// <summary>
    /// An edit clears the notice and drops any pending delayed redraw. SaleSearch.WhenToRedraw then
    /// picks an immediate redraw, a delayed one, or neither, in which case the view stays as it is.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        CatalogNotice = string.Empty;
        CancelPendingCatalogFilter();
        switch (SaleSearch.WhenToRedraw(_shownTerm, value))
        {
            case CatalogRedraw.Now:
                RefreshCatalogView();
                break;

            case CatalogRedraw.AfterPause:
                RefreshCatalogViewAfterPause();
                break;
        }
    }

    partial void OnIsGalleryViewActiveChanged(bool value)
    {
        // Stored in the screen store, which the constructor reads back when the screen is built
        // again.
        _saleScreen.CatalogLayout = value ? SaleCatalogLayout.Gallery : SaleCatalogLayout.List;
    }

    /// <summary>
    /// Concurrent runs are allowed, so repeated taps each run. The open-dialog check keeps a tap
    /// from acting while a quantity or confirmation prompt is showing.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AddToCart(SaleCatalogItem? item)
    {
        if (item is not { } product || DialogHost.IsDialogOpen(RootDialogIdentifier)) return;
        var existingLine = FindCartLine(product.Id);
        // Null when the product has no cart line, which is how CartAddition.Decide tells a first
        // add from a repeat.
        var inCart = existingLine?.Quantity.GetValueOrDefault();
        switch (CartAddition.Decide(product.IsActive, product.Stock, inCart, product.SoldBy, product.StockRule, _cart.SoldWithoutStock.Contains(product.Id)))
        {
            case CartAdditionOutcome.NewLine:
                _cart.Add(NewCartLine(product));
                break;

            case CartAdditionOutcome.IncreasedQuantity:
                // A repeat tap on a unit-sold line adds exactly one.
                existingLine!.Quantity = existingLine.Quantity.GetValueOrDefault() + 1m;
                break;

            case CartAdditionOutcome.AskQuantity:
            case CartAdditionOutcome.EditQuantity:
                FocusSearchRequested?.Invoke();
                // A new bulk line is made when there is no line yet or the existing line is sold
                // by another unit; otherwise the existing bulk quantity is edited. False means the
                // prompt was dismissed, and the search text is kept.
                var kept = existingLine == null || product.SoldBy != existingLine.SoldBy
                    ? await AddBulkLineAsync(product)
                    : await existingLine.ReviseBulkQuantityAsync();
                if (!kept)
                {
                    FocusSearchRequested?.Invoke();
                    return;
                }
                break;

            case CartAdditionOutcome.ConfirmSellingWithoutStock:
                FocusSearchRequested?.Invoke();
                // The last figure is the stock left after this add. With stock 2 and 2 already in
                // the cart it is 2 − 3 = −1.
                var confirmed = await StockConfirmationPrompt.AskToAddAsync(RootDialogIdentifier, _alerts, product.ProductName, product.Stock, product.Stock - (inCart.GetValueOrDefault() + 1m));
                if (!confirmed)
                {
                    FocusSearchRequested?.Invoke();
                    return;
                }

                // Recorded on the cart, so later adds and the checkout check do not ask again
                // about this product.
                _cart.ConfirmSellingWithoutStock(product.Id);
                if (existingLine == null)
                    _cart.Add(NewCartLine(product));
                else
                    existingLine.Quantity = existingLine.Quantity.GetValueOrDefault() + 1m;
                break;

            // Any other outcome is a refusal. Report shows the reason and plays a sound, and the
            // search text stays so the cashier can correct it.
            case var refusal:
                Report(CartAddition.Describe(refusal, product.ProductName, product.Stock));
                return;
        }

        // Clearing the text after a successful add resets the filter through OnSearchTextChanged;
        // the generated setter does nothing if the text was already empty.
        SearchText = string.Empty;
        FocusSearchRequested?.Invoke();
    }

    /// <summary>
    /// Returns false when the prompt is dismissed, and then no line is added. The wholesale tier
    /// comes from the product and the settings' wholesale policy.
    /// </summary>
    private async Task<bool> AddBulkLineAsync(SaleCatalogItem product)
    {
        var prompt = await BulkQuantityPrompt.AskAsync(
            dialogIdentifier: RootDialogIdentifier,
            productName: product.ProductName,
            unitPrice: product.UnitPrice,
            stock: product.Stock,
            currencySymbol: Currency,
            current: null,
            wholesale: SalePricing.TierFor(product.Product, _settingsStore.WholesalePolicy),
            stockRule: product.StockRule);
        if (prompt == null) return false;

        // With MayGoNegative, asking for more than the stock counts as the confirmation, so the cashier
        // is not warned again.
        if (product.StockRule == StockRule.MayGoNegative && prompt.Quantity > product.Stock)
            _cart.ConfirmSellingWithoutStock(product.Id);

        var line = NewCartLine(product);
        line.SetBulkQuantity(prompt);
        _cart.Add(line);
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanAddMiscellaneousProduct))]
    private async Task AddMiscellaneousProductAsync()
    {
        if (DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        FocusSearchRequested?.Invoke();
        var result = await MiscellaneousProductPrompt.AskAsync(RootDialogIdentifier, Currency);
        if (result != null)
            _cart.Add(NewMiscellaneousLine(result.Name, result.Quantity, result.Price));
        FocusSearchRequested?.Invoke();
    }

    private bool CanAddMiscellaneousProduct() => _settingsStore.AllowMiscellaneousProducts;

    /// <summary>
    /// The product id comes from the cart's own counter for these lines. Stock is 0 and TracksStock
    /// is false, so the line carries no stock figure. The unit comes from the entered quantity
    /// through MiscellaneousLine.SoldByFor.
    /// </summary>
    private ProductToSaleItem NewMiscellaneousLine(string name, decimal quantity, decimal price)
    {
        var soldBy = MiscellaneousLine.SoldByFor(quantity);
        return new ProductToSaleItem(_cart, _settingsStore, _alerts)
        {
            ProductId = _cart.NextMiscellaneousKey(),
            Product = MiscellaneousLine.AsProduct(name, price, soldBy),
            ProductName = name,
            Stock = 0m,
            SoldBy = soldBy,
            TracksStock = false,
            IsMiscellaneous = true,
            Quantity = quantity
        };
    }

    /// <summary>
    /// With "$" and 1234.5 under en-US this gives "$ 1,234.50".
    /// </summary>
    private string FormatMoney(decimal amount) =>
        Currency + " " + amount.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// When the cart is already bound to a ticket, only the tabs are rebuilt. Otherwise it shows
    /// the ticket the store marks as on screen, or opens a new ticket when none is marked.
    /// </summary>
    private async Task LoadTicketsAsync()
    {
        if (_cart.TicketId.HasValue)
        {
            await ReloadTabsAsync();
            return;
        }

        await RunTicketOperationAsync(async () =>
        {
            var onScreen = (await _heldSaleQuery.GetAllAsync()).FirstOrDefault(ticket => ticket.IsOnScreen);
            if (onScreen != null)
                await ShowTicketAsync(onScreen.Id);
            else
                StartTicket(await _heldSaleQuery.OpenNewAsync(DateTime.UtcNow));
        });
    }

    /// <summary>
    /// A failed read is logged and the tabs are built from the previous list. Tabs count as loaded
    /// either way.
    /// </summary>
    private async Task ReloadTabsAsync()
    {
        try
        {
            _tickets = await _heldSaleQuery.GetAllAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Reading the tickets failed");
        }

        _tabsLoaded = true;
        BuildTabs();
    }

    /// <summary>
    /// Only tabs other than the current one get a tooltip, built from the stored customer name,
    /// line count and total. Each tab starts closable, and UpdateCurrentTab then sets the current
    /// tab's flag.
    /// </summary>
    private void BuildTabs()
    {
        Tabs.Clear();
        _currentTab = null;
        foreach (var ticket in _tickets)
        {
            var isCurrent = ticket.Id == _cart.TicketId;
            var tab = new SaleTabViewModel
            {
                TicketId = ticket.Id,
                IsCurrent = isCurrent,
                Name = ticket.Name,
                LineCount = ticket.Lines.Count,
                ToolTip = isCurrent ? null : HeldSales.TabToolTip(ticket.CustomerNameSnapshot, ticket.Lines.Count, FormatMoney(ticket.Total)),
                CanClose = true
            };
            if (isCurrent) _currentTab = tab;
            Tabs.Add(tab);
        }

        UpdateCurrentTab();
    }

    /// <summary>
    /// Whether a new ticket may be opened: only once the tabs are loaded and while the ticket on
    /// screen carries something, so empty tickets do not pile up.
    /// </summary>
    public bool CanOpenNewTicket => _tabsLoaded && !_cart.IsEmpty;

    /// <summary>
    /// The current tab closes unless it is both empty and the only tab; a single empty tab cannot
    /// close. The new-ticket command is re-evaluated here because CanOpenNewTicket depends on the
    /// cart.
    /// </summary>
    private void UpdateCurrentTab()
    {
        if (_currentTab != null)
            _currentTab.CanClose = !_cart.IsEmpty || Tabs.Count > 1;
        OnPropertyChanged(nameof(CanOpenNewTicket));
        OpenNewTicketCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Skipped before the tabs first load and while a ticket is being swapped.
    /// RunTicketOperationAsync rebuilds the tabs when the swap ends.
    /// </summary>
    private void RefreshTabsForCart()
    {
        if (_tabsLoaded && !_changingTicket) UpdateCurrentTab();
    }

    public bool ShowsDrawerButton => _drawer.IsOn;

    [RelayCommand]
    private async Task OpenDrawerAsync()
    {
        // A null authorization means the request was refused or cancelled, and the drawer stays
        // shut.
        if (_openingDrawer || DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        _openingDrawer = true;
        try
        {
            var authorization = await _authorization.RequestAsync(UserPermissions.OpenDrawer, "Abrir el cajón");
            if (authorization != null)
                await _drawer.OpenWithoutSaleAsync(authorization);
        }
        finally
        {
            _openingDrawer = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenNewTicket))]
    private async Task OpenNewTicketAsync()
    {
        // Checked again inside, so a call that skips the command's CanExecute still does nothing
        // on an empty cart.
        if (!CanOpenNewTicket || DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        await RunTicketOperationAsync(async () =>
        {
            // The ticket on screen is saved and awaited before the cart is cleared for the new
            // ticket.
            await _autosave.SaveAndWaitAsync();
            StartTicket(await _heldSaleQuery.OpenNewAsync(DateTime.UtcNow));
        });
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private async Task SwitchToTabAsync(SaleTabViewModel? tab)
    {
        if (tab == null || tab.IsCurrent || DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        await RunTicketOperationAsync(async () =>
        {
            // The outgoing ticket is saved first, so loading the other ticket into the cart cannot
            // lose its edits.
            await _autosave.SaveAndWaitAsync();
            await ShowTicketAsync(tab.TicketId);
        });
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private async Task CloseTabAsync(SaleTabViewModel? tab)
    {
        if (tab == null || !tab.CanClose || DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        FocusSearchRequested?.Invoke();
        // The current tab counts live cart lines, and other tabs count their stored lines.
        // Confirmation is asked only when there is at least one line.
        var lineCount = tab.IsCurrent ? _cart.Lines.Count : tab.LineCount;
        if (lineCount > 0 && !await DeleteTicketPrompt.AskAsync(RootDialogIdentifier, tab.Name, lineCount))
        {
            FocusSearchRequested?.Invoke();
            return;
        }

        await RunTicketOperationAsync(async () =>
        {
            // A background ticket is only deleted, and the cart is untouched.
            if (!tab.IsCurrent)
            {
                await _heldSaleQuery.DeleteAsync(tab.TicketId);
                return;
            }

            var index = Tabs.IndexOf(tab);
            // The left neighbour is preferred, then the right. Closing B among A, B, C moves to A;
            // closing A moves to B; closing the only tab gives null.
            var neighbour = index > 0 ? Tabs[index - 1] : Tabs.ElementAtOrDefault(index + 1);
            // The cart is detached from the ticket and emptied before the ticket is deleted.
            _cart.ForgetTicket();
            _cart.Clear();
            SetCustomerSearchTextInternally(string.Empty);
            await _heldSaleQuery.DeleteAsync(tab.TicketId);
            if (neighbour != null)
                await ShowTicketAsync(neighbour.TicketId);
            else
                StartTicket(await _heldSaleQuery.OpenNewAsync(DateTime.UtcNow));
        });
        FocusSearchRequested?.Invoke();
    }

    /// <summary>
    /// Called after checkout when the cart is no longer bound to a ticket. An existing empty ticket
    /// is reused before a new one is opened.
    /// </summary>
    private async Task OpenTicketAfterChargingAsync()
    {
        await RunTicketOperationAsync(async () =>
        {
            var empty = (await _heldSaleQuery.GetAllAsync()).FirstOrDefault(ticket => ticket.Lines.Count == 0);
            if (empty != null)
                await ShowTicketAsync(empty.Id);
            else
                StartTicket(await _heldSaleQuery.OpenNewAsync(DateTime.UtcNow));
        });
    }

    /// <summary>
    /// While it runs, _changingTicket keeps the per-line cart events from touching the tabs. A
    /// failure is logged and shown, and the finally block reloads the tabs from the store whether
    /// or not the operation worked.
    /// </summary>
    private async Task RunTicketOperationAsync(Func<Task> operation)
    {
        _changingTicket = true;
        try
        {
            try
            {
                await operation();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "A ticket operation failed");
                System.Windows.MessageBox.Show(
                    "No se pudo completar la operación. El carrito quedó como estaba.\n\nDetalle: " + ex.Message,
                    "Tickets",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
        finally
        {
            _changingTicket = false;
            await ReloadTabsAsync();
        }
    }

    /// <summary>
    /// Runs under an autosave pause, so emptying the cart is not saved into the old ticket. The
    /// cart is bound to the new ticket last, after it is empty.
    /// </summary>
    private void StartTicket(HeldSale ticket)
    {
        using (_autosave.Pause())
        {
            _cart.Clear();
            SetCustomerSearchTextInternally(string.Empty);
            _cart.SetTicket(ticket.Id, ticket.Name);
        }
    }

    private async Task ShowTicketAsync(int ticketId)
    {
        // Null means the ticket was charged or deleted elsewhere. The alert is shown and the cart
        // stays as it was.
        var ticket = await _heldSaleQuery.ShowAsync(ticketId);
        if (ticket == null)
        {
            _alerts.Show("Ese ticket ya no está: se cobró o se eliminó.");
            return;
        }

        // Held lines without a product id are miscellaneous and are not looked up. The products
        // are read once, then compared with the held lines before any line is rebuilt.
        var productIds = ticket.Lines.Where(line => line.ProductId.HasValue).Select(line => line.ProductId!.Value).Distinct().ToList();
        var products = await _cartStockQuery.GetProductsAsync(productIds);
        var review = HeldSales.Review(ticket.Lines, products);
        var notices = new List<string>();

        using (_autosave.Pause())
        {
            _cart.ForgetTicket();
            _cart.Clear();
            SetCustomerSearchTextInternally(string.Empty);

            // Lines whose product is gone or inactive come back null and are left out of the cart.
            foreach (var held in ticket.Lines)
            {
                var line = RebuildLine(held, products);
                if (line != null) _cart.Add(line);
            }

            _cart.RefreshProducts(products);

            // When the stored customer no longer exists, the cart stays on its general customer
            // and a notice explains why.
            if (ticket.CustomerId is int customerId)
            {
                var customer = await _customerLookupQuery.GetByIdAsync(customerId);
                if (customer != null)
                {
                    _cart.SetGeneralCustomer(false);
                    _cart.SetCustomer(customer);
                    SetCustomerSearchTextInternally(customer.CustomerName);
                }
                else
                {
                    notices.Add("El cliente \"" + ticket.CustomerNameSnapshot + "\" ya no existe: la venta quedó para el cliente general.");
                }
            }

            // A sale discount is restored only when the rebuilt cart has lines.
            if (ticket.SaleDiscountKind is { } kind && ticket.SaleDiscountValue is { } value && !_cart.IsEmpty)
            {
                // A fixed total to charge no longer fits once the subtotal moves. With a held
                // subtotal of 100 and a total of 90, a rebuilt subtotal of 80 drops the discount,
                // while percentage and other kinds are reapplied.
                if (kind == SaleDiscountKind.TotalToCharge && _cart.Subtotal != ticket.Subtotal)
                    notices.Add("Se quitó el descuento \"Total a cobrar " + FormatMoney(value) + "\" porque cambiaron los productos.");
                else
                    _cart.SetDiscount(new SaleDiscount(kind, value, ticket.SaleDiscountName));
            }

            _cart.NoteDiscountAuthorizedBy(ticket.DiscountAuthorizedById);
            // The ticket is bound last, once lines, customer and discount are in place, so the
            // pause covers the whole rebuild.
            _cart.SetTicket(ticket.Id, ticket.Name);
        }

        // The product-change summary goes first, ahead of the customer and discount notices.
        if (review.HasChanges)
            notices.Insert(0, HeldSales.Describe(review, FormatMoney));

        if (notices.Count > 0)
        {
            // The adjusted cart is saved only when something changed, so the stored ticket matches
            // what is shown.
            _autosave.Save();
            _alerts.Show(string.Join(" ", notices));
        }
    }

    private ProductToSaleItem? RebuildLine(HeldSaleLine held, IReadOnlyDictionary<int, CartProductSnapshot> current)
    {
        // Drops the trailing zeros the stored figure carries.
        decimal? quantity = held.Quantity > 0m ? held.Quantity / 1.0000000000000000000000000000m : null;

        ProductToSaleItem line;
        if (held.ProductId is int productId)
        {
            var item = _catalog.FirstOrDefault(candidate => candidate.Id == productId);
            // A product line is rebuilt only when the product is in the loaded catalogue and
            // active in the current snapshot. So the catalogue must be loaded before any ticket is
            // shown.
            if (item == null || !current.TryGetValue(productId, out var snapshot) || !snapshot.IsActive)
                return null;
            line = NewCartLine(item);
        }
        else
        {
            line = NewMiscellaneousLine(held.ProductName, quantity ?? 1m, held.UnitPrice);
        }

        // A bulk line gets its quantity back together with the amount the cashier asked for, and
        // other lines take the plain quantity, which may be null.
        if (line.IsBulk && quantity is { } bulkQuantity)
            line.SetBulkQuantity(new BulkQuantityResult(bulkQuantity, held.AmountAsked));
        else
            line.Quantity = quantity;

        // The price change and its approver are restored only where the line still allows changing
        // the price. A line discount is restored only where the line still takes one.
        if (line.CanChangePrice)
            line.SetChangedPrice(held.ChangedUnitPrice, held.PriceChangeAuthorizedById);

        if (held.DiscountKind is { } discountKind && held.DiscountValue is { } discountValue && line.CanTakeDiscount)
            line.Discount = new LineDiscount(discountKind, discountValue, held.DiscountName);

        return line;
    }

    private ProductToSaleItem NewCartLine(SaleCatalogItem item) =>
        new(_cart, _settingsStore, _alerts)
        {
            ProductId = item.Id,
            Product = item.Product,
            ProductName = item.ProductName,
            Stock = item.Stock,
            SoldBy = item.SoldBy,
            TracksStock = item.Product.TracksStock,
            // The first tap makes a quantity of 1. Bulk lines and held tickets set their own after.
            Quantity = 1m
        };

    /// <summary>
    /// An exact barcode match on the typed term wins first. Only without one does the grid catch
    /// up, so the visible count passed to ResolveEnter matches the typed term.
    /// </summary>
    [RelayCommand]
    private async Task SubmitSearch()
    {
        var term = SearchText?.Trim() ?? string.Empty;
        var byCode = FindByCode(term);
        if (byCode == null) CatchUpWithSearch();

        switch (SaleSearch.ResolveEnter(term, byCode != null, CatalogView.Count))
        {
            case SaleSearchAction.AddByCode:
                await AddToCart(byCode);
                break;

            case SaleSearchAction.AddOnlyMatch:
                // Item 0 is the first visible row of the filtered view.
                await AddToCart(CatalogView.GetItemAt(0) as SaleCatalogItem);
                break;

            case SaleSearchAction.GoToResults:
                FocusResultsRequested?.Invoke();
                break;

            case SaleSearchAction.ReportNotFound:
                Report(SaleSearch.DescribeNotFound(term));
                break;
        }
    }

    [RelayCommand]
    private void GoToResults()
    {
        CatchUpWithSearch();
        FocusResultsRequested?.Invoke();
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void FocusSearch()
    {
        FocusSearchRequested?.Invoke();
    }

    /// <summary>
    /// An empty message clears the notice with no sound or focus change.
    /// </summary>
    private void Report(string message)
    {
        CatalogNotice = message;
        if (message.Length > 0)
        {
            AlertSound.PlayRefusal();
            FocusSearchRequested?.Invoke();
        }
    }

    private ProductToSaleItem? FindCartLine(int productId) =>
        _cart.Lines.FirstOrDefault(line => line.ProductId == productId);

    private SaleCatalogItem? FindByCode(string term)
    {
        // Normalize may give null, and then nothing matches.
        var key = ProductBarcode.Normalize(term);
        return key != null && _byCode.TryGetValue(key, out var item) ? item : null;
    }

    /// <summary>
    /// Products load with a date of now, and the barcode index is rebuilt in a new dictionary that
    /// replaces the old one in a single assignment. When two products share a barcode, TryAdd keeps
    /// the first. Products with no usable barcode are still listed but cannot be found through the
    /// index.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        var products = await _productSelectionQuery.GetProductsAsync(DateTime.UtcNow);

        _catalog.Clear();
        var byCode = new Dictionary<string, SaleCatalogItem>(ProductBarcode.CodeComparer);

        foreach (var product in products)
        {
            var item = new SaleCatalogItem
            {
                Product = product,
                AllowsSellingWithoutStock = _settingsStore.AllowSellingWithoutStock
            };

            _catalog.Add(item);

            var key = ProductBarcode.Normalize(product.Barcode);
            if (key != null) byCode.TryAdd(key, item);
        }

        _byCode = byCode;

        // Badges are set before the redraw, so the first grid shows current cart quantities.
        RefreshCartBadges();
        RefreshCatalogView();
    }

    private async Task LoadCategoriesAsync()
    {
        var categories = await _crudService.GetItems<Category>();

        Categories.Clear();
        // The "Todas" chip has a null id and always comes first. Selecting it redraws through
        // OnSelectedCategoryChanged.
        Categories.Add(new SaleCategoryChip { CategoryId = null, Name = "Todas" });
        foreach (var category in categories)
            Categories.Add(new SaleCategoryChip { CategoryId = category.Id, Name = category.CategoryName });

        SelectedCategory = Categories[0];
    }

    /// <summary>
    /// Each item looks up its own cart line. Items not in the cart, and lines with no quantity,
    /// show 0.
    /// </summary>
    private void RefreshCartBadges()
    {
        foreach (var item in _catalog)
        {
            var line = FindCartLine(item.Id);
            item.QuantityInCart = line?.Quantity ?? 0m;
        }
    }

    private async void OnLicenseChanged()
    {
        // Fire-and-forget from a sync event: an exception that escapes this handler
        // terminates the process. The sale flow is safe to ignore on a transient failure,
        // but the failure must still reach the log file.
        try
        {
            // The Pro flag feeds CashRegisterGate, so a licence change can switch the
            // open-register requirement on or off.
            await RefreshCashRegisterStateAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Refreshing the cash register state after a licence change failed");
        }
    }

    /// <summary>
    /// Detaches from the three store events joined in the constructor and cancels both delayed
    /// searches. The cancelled tasks dispose their own token sources.
    /// </summary>
    public void Dispose()
    {
        _cart.Changed -= OnCartChanged;
        _cart.DiscountDropped -= OnSaleDiscountDropped;
        _licenseStore.LicenseChanged -= OnLicenseChanged;
        CancelCustomerSearch();
        CancelPendingCatalogFilter();
    }

    /// <summary>
    /// The cart's totals, discount and customer have no fields here, so each change re-announces
    /// all of them. It also refreshes badges, re-evaluates the discount and checkout commands, and
    /// updates the tabs.
    /// </summary>
    private void OnCartChanged()
    {
        RefreshCartBadges();
        OnPropertyChanged(nameof(TotalSalePrice));
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(HasSaleDiscount));
        OnPropertyChanged(nameof(SaleDiscountLabel));
        OnPropertyChanged(nameof(SaleDiscountText));
        EditSaleDiscountCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsSaleListEmpty));
        OnPropertyChanged(nameof(SelectedCustomer));
        OnPropertyChanged(nameof(IsGeneralCustomer));
        OnPropertyChanged(nameof(SpecificCustomerVisibility));
        OnPropertyChanged(nameof(CheckoutToolTip));
        OpenConfirmCheckoutDialogCommand.NotifyCanExecuteChanged();
        RefreshTabsForCart();
    }

    private void OnSaleDiscountDropped(SaleDiscount discount)
    {
        _alerts.Show(
            $"Se quitó el descuento \"Total a cobrar {FormatMoney(discount.Value)}\" " +
            "porque cambiaron los productos. Si corresponde, vuelve a ponerlo.");
    }

    [RelayCommand(CanExecute = nameof(CanEditSaleDiscount))]
    private async Task EditSaleDiscountAsync()
    {
        if (DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        // Authorization is asked for before the dialog opens. A refusal leaves the discount
        // unchanged.
        var authorization = await _authorization.RequestAsync(UserPermissions.ApplyDiscounts, "Aplicar descuentos");
        if (authorization is null)
        {
            FocusSearchRequested?.Invoke();
            return;
        }

        var savedDiscounts = await LoadSavedDiscountsAsync();
        // The Pro check is passed as a function, so the dialog reads the licence when it needs it.
        var dialogViewModel = DiscountDialogViewModel.ForSale(
            subtotal: _cart.Subtotal,
            current: _cart.Discount,
            saved: savedDiscounts,
            isPro: () => _licenseStore.IsProVersion);

        var result = await DiscountPrompt.AskAsync(RootDialogIdentifier, dialogViewModel);
        if (result != null)
        {
            // The approver is recorded on the cart before the discount is set. Dismissing the
            // dialog changes neither.
            _cart.NoteDiscountAuthorizedBy(authorization.AuthorizedBy?.Id);
            _cart.SetDiscount(result.Sale);
        }

        FocusSearchRequested?.Invoke();
    }

    /// <summary>
    /// Re-evaluated from OnCartChanged, so the command turns off as the last line leaves.
    /// </summary>
    private bool CanEditSaleDiscount() => !_cart.IsEmpty;

    [RelayCommand]
    private async Task ChangePriceAsync(ProductToSaleItem? line)
    {
        // A line with no quantity yet cannot have its price changed.
        if (line is null || !line.CanChangePrice || line.Quantity is not { } quantity) return;
        if (DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        FocusSearchRequested?.Invoke();

        // The finally block returns focus to the search box on every exit, including a refused
        // authorization.
        try
        {
            var authorization = await _authorization.RequestAsync(UserPermissions.ChangePrices, "Cambiar precios");
            if (authorization is null) return;

            var dialogViewModel = new ChangePriceDialogViewModel(
                productName: line.ProductName,
                quantity: quantity,
                currentPrice: line.RegularPrice,
                unchangedPrice: line.UnchangedPrice,
                soldBy: line.SoldBy,
                hasCurrent: line.HasChangedPrice);

            // Any other dialog result, such as a dismissal, leaves the price as it was.
            if (await DialogHost.Show(new ChangePriceDialog { DataContext = dialogViewModel }, RootDialogIdentifier) is ChangePriceDialogResult result)
            {
                // Change nothing and leave, and the cashier is not persisted as having approved a change.
                var authorizedBy = result.Price == line.ChangedPrice ? line.PriceChangeAuthorizedById : authorization.AuthorizedBy?.Id;
                line.SetChangedPrice(result.Price, authorizedBy);
            }
        }
        finally
        {
            FocusSearchRequested?.Invoke();
        }
    }

    [RelayCommand]
    private async Task EditLineDiscountAsync(ProductToSaleItem? line)
    {
        // Same entry rules as the price change: the line must take discounts and have a quantity.
        if (line is null || !line.CanTakeDiscount || line.Quantity is not { } quantity) return;
        if (DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        FocusSearchRequested?.Invoke();

        var authorization = await _authorization.RequestAsync(UserPermissions.ApplyDiscounts, "Aplicar descuentos");
        if (authorization is null)
        {
            FocusSearchRequested?.Invoke();
            return;
        }

        var savedDiscounts = await LoadSavedDiscountsAsync();
        var dialogViewModel = DiscountDialogViewModel.ForLine(
            productName: line.ProductName,
            quantity: quantity,
            unitPrice: line.RegularPrice,
            soldBy: line.SoldBy,
            current: line.Discount,
            saved: savedDiscounts,
            isPro: () => _licenseStore.IsProVersion);

        var result = await DiscountPrompt.AskAsync(RootDialogIdentifier, dialogViewModel);
        if (result != null)
        {
            // The approver is stored on the cart, not on the line, and only when a discount was
            // chosen.
            _cart.NoteDiscountAuthorizedBy(authorization.AuthorizedBy?.Id);
            line.Discount = result.Line;
        }
        FocusSearchRequested?.Invoke();
    }

    /// <summary>
    /// A failed read is logged and gives an empty list, so the discount dialog still opens without
    /// saved choices.
    /// </summary>
    private async Task<List<SavedDiscountChoice>> LoadSavedDiscountsAsync()
    {
        try
        {
            return (await _savedDiscountQuery.GetAllAsync()).Select(SavedDiscountChoice.From).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Reading the saved discounts failed");
            return [];
        }
    }

    [RelayCommand]
    private async Task OpenSalesRecordDialog()
    {
        if (DialogHost.IsDialogOpen(RootDialogIdentifier)) return;

        var view = new SalesRecordDialog();
        // A new view model comes from the service container for each opening, and the finally
        // block disposes it even if showing the dialog throws.
        var dialogViewModel = App.AppHost!.Services.GetRequiredService<SalesRecordDialogViewModel>();
        view.DataContext = dialogViewModel;

        object? result;
        try
        {
            result = await DialogHost.Show(view, RootDialogIdentifier);
        }
        finally
        {
            dialogViewModel.Dispose();
        }

        // The dialog can put stock back, and the catalogue keeps the stock it loaded.
        if (dialogViewModel.RegisteredReturns)
        {
            await RefreshCatalogStockAsync();
            await RefreshCartProductsAsync();
            await RestoreSelectedCustomerAsync();
        }

        // The dialog closes with "pro-locked" to ask for the locked-feature dialog, which is shown
        // only after the dialog has closed.
        if (result as string == "pro-locked")
        {
            await _dialogService.ShowFunctionProLockedDialog();
        }

        FocusSearchRequested?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task OpenConfirmCheckoutDialog()
    {
        if (DialogHost.IsDialogOpen(RootDialogIdentifier)) return;
        // Unconfirmed shortfalls are asked about before the checkout dialog. Declining stops here
        // with the cart unchanged.
        if (!await ConfirmChargingWithoutStockAsync())
        {
            FocusSearchRequested?.Invoke();
            return;
        }

        var view = new ConfirmCheckoutDialog();
        var dialogViewModel = App.AppHost!.Services.GetRequiredService<ConfirmCheckoutDialogViewModel>();
        view.DataContext = dialogViewModel;
        // The dialog gets the total as it stands when the dialog opens.
        dialogViewModel.TotalSalePrice = TotalSalePrice;
        await DialogHost.Show(view, RootDialogIdentifier);

        // Catalogue stock is reloaded only when the dialog reports IsInForm as false.
        if (!dialogViewModel.IsInForm)
        {
            await RefreshCatalogStockAsync();
        }
        // A null ticket id after the dialog means the cart is no longer bound to a ticket, so one
        // is shown or opened for the next sale.
        if (_cart.TicketId == null) await OpenTicketAfterChargingAsync();

        // Text typed in the dialog for the next sale goes into the search box. SubmitSearch then
        // runs only when the dialog asks for a lookup.
        var nextSaleTyped = dialogViewModel.TypedForNextSale;
        if (nextSaleTyped != null) SearchText = nextSaleTyped;
        FocusSearchRequested?.Invoke();
        if (dialogViewModel.LooksUpTypedForNextSale)
            await SubmitSearch();
    }

    // The oversold lines, asked about once and then not asked about again. Declining means going
    // back to sell fewer, so the page goes back to the cart with the search focused.
    private async Task<bool> ConfirmChargingWithoutStockAsync()
    {
        // A line with no quantity counts as 0. Products already confirmed are passed in, so only
        // new shortfalls are returned.
        var shortfalls = StockConfirmation.Unconfirmed(
            _cart.Lines.Select(line => new StockConfirmationLine(
                line.ProductId, line.ProductName, line.Quantity ?? 0m, line.Stock, line.StockRule)),
            _cart.SoldWithoutStock);
        if (shortfalls.Count == 0) return true;

        if (!await StockConfirmationPrompt.AskToChargeAsync(RootDialogIdentifier, _alerts, shortfalls))
            return false;

        // Accepting confirms every listed product at once.
        foreach (var shortfall in shortfalls)
            _cart.ConfirmSellingWithoutStock(shortfall.ProductId);
        return true;
    }

    // One query for the whole in-memory catalogue, then each item takes its current stock.
    private async Task RefreshCatalogStockAsync()
    {
        var ids = _catalog.Select(item => item.Id).ToList();
        var products = await _cartStockQuery.GetProductsAsync(ids);

        foreach (var item in _catalog)
            if (products.TryGetValue(item.Id, out var latest)) item.Stock = latest.Stock;
    }

    /// <summary>
    /// The order matters. The customer and cart products are refreshed first. Categories come
    /// before the catalogue, so the "Todas" selection redraws an empty grid. The catalogue loads
    /// before tickets because rebuilt lines are looked up in it.
    /// </summary>
    public async Task ScaffoldViewModel()
    {
        await RestoreSelectedCustomerAsync();
        var cartRefresh = await RefreshCartProductsAsync();

        await LoadCategoriesAsync();
        await LoadCatalogAsync();
        await RefreshCashRegisterStateAsync();
        await LoadTicketsAsync();

        IsLoading = false;
        FocusSearchRequested?.Invoke();
        // Called directly so every cart-derived property and command is announced once loading
        // ends, even if the cart never raised Changed.
        OnCartChanged();

        // Product changes found in the cart are reported last, once the screen is showing.
        if (cartRefresh.Review.HasChanges)
            _alerts.Show(HeldSales.Describe(cartRefresh.Review, FormatMoney));
    }

    private async Task<CartCatalogRefreshResult> RefreshCartProductsAsync()
    {
        // An empty cart skips the query entirely.
        if (_cart.IsEmpty) return CartCatalogRefreshResult.None;

        // Miscellaneous lines have no stored product and are left out of the query.
        var productIds = _cart.Lines.Where(line => !line.IsMiscellaneous).Select(line => line.ProductId).Distinct().ToList();
        var products = await _cartStockQuery.GetProductsAsync(productIds);
        return _cart.RefreshProducts(products);
    }

    private async Task RefreshCashRegisterStateAsync()
    {
        // The session is refreshed first, so IsOpen reflects the store and not an older reading.
        await _cashRegisterService.RefreshCurrentSessionAsync();
        bool requiresOpenSessionToSell = CashRegisterGate.RequiresOpenSessionToSell(
            isPro: _licenseStore.IsProVersion,
            requireSetting: _settingsStore.RequireOpenCashRegister);

        // Checkout is blocked only when the gate requires an open session and none is open.
        IsCashRegisterRequiredAndClosed = requiresOpenSessionToSell && !_cashRegisterStore.IsOpen;
    }

    [RelayCommand]
    private async Task OpenCashRegister()
    {
        if (DialogHost.IsDialogOpen(RootDialogIdentifier)) return;
        // State is refreshed only when the dialog reports a session was opened.
        if (await _cashRegisterService.ShowOpenSessionDialogAsync()) await RefreshCashRegisterStateAsync();
        FocusSearchRequested?.Invoke();
    }

    private async Task RestoreSelectedCustomerAsync()
    {
        // No stored customer id means the box is emptied, without it counting as typing.
        if (!_cart.SelectedCustomerId.HasValue)
        {
            SetCustomerSearchTextInternally(string.Empty);
            return;
        }

        var selectedCustomer = await _customerLookupQuery.GetByIdAsync(_cart.SelectedCustomerId.Value);
        // The lookup result goes to the cart even when it is null, and the box shows the name or
        // nothing.
        _cart.RebindCustomer(selectedCustomer);
        SetCustomerSearchTextInternally(selectedCustomer?.CustomerName ?? string.Empty);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SearchCustomersAsync()
    {
        // Concurrent runs are allowed so each keystroke can start one. Runs caused by the code
        // setting the text are ignored.
        if (_isSettingCustomerSearchTextInternally) return;

        CancelCustomerSearch();
        CloseCustomerSuggestions();

        var term = CustomerSearchText?.Trim() ?? string.Empty;
        // Every call first cancels the previous search and closes the list. So a term under 2
        // characters, such as "a", ends with the list closed, while "an" is searched after the
        // pause.
        if (term.Length < 2) return;

        var cancellation = new CancellationTokenSource();
        _customerSearchCancellation = cancellation;
        IsSearchingCustomers = true;
        try
        {
            // The delay and the query share the token, so a newer keystroke cancels either step.
            await Task.Delay(CustomerSearchDelay, cancellation.Token);

            var customers = await _customerLookupQuery.SearchAsync(term, MaximumCustomerSuggestions, cancellation.Token);
            // A search that finished after being replaced adds nothing to the list.
            if (!ReferenceEquals(_customerSearchCancellation, cancellation)) return;

            foreach (var customer in customers) CustomerSuggestions.Add(customer);
            HasNoCustomerSuggestions = CustomerSuggestions.Count == 0;
            IsCustomerSuggestionsOpen = true;
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke replaced this search before it finished.
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"No se pudieron buscar los clientes: {ex.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Only the search still current clears the field and the busy flag. A replaced search
            // leaves them to its successor.
            if (ReferenceEquals(_customerSearchCancellation, cancellation))
            {
                _customerSearchCancellation = null;
                IsSearchingCustomers = false;
            }
            cancellation.Dispose();
        }
    }

    [RelayCommand]
    private void SelectCustomer(Customer? customer)
    {
        if (customer == null) return;

        CancelCustomerSearch();
        CloseCustomerSuggestions();
        // The name is set as code, so it neither starts a search nor unsets the customer through
        // OnCustomerSearchTextChanged.
        SetCustomerSearchTextInternally(customer.CustomerName);
        _cart.SetCustomer(customer);
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void DismissCustomerSuggestions()
    {
        CancelCustomerSearch();
        CloseCustomerSuggestions();
    }

    // Any manual edit of the search text invalidates a previously picked Customer.
    partial void OnCustomerSearchTextChanged(string? value)
    {
        if (_isSettingCustomerSearchTextInternally) return;

        // The typed text is trimmed and compared case-sensitively. For a customer named "Ana", the
        // text "Ana " keeps the selection and "ana" removes it.
        var selectedCustomer = SelectedCustomer;
        if (selectedCustomer != null &&
            !string.Equals(value?.Trim(), selectedCustomer.CustomerName, StringComparison.Ordinal))
        {
            _cart.SetCustomer(null);
        }
    }

    private void SetCustomerSearchTextInternally(string? text)
    {
        // The generated setter calls OnCustomerSearchTextChanged before it returns, so the flag
        // covers that call.
        _isSettingCustomerSearchTextInternally = true;
        CustomerSearchText = text;
        _isSettingCustomerSearchTextInternally = false;
    }

    private void CloseCustomerSuggestions()
    {
        IsCustomerSuggestionsOpen = false;
        HasNoCustomerSuggestions = false;
        CustomerSuggestions.Clear();
    }

    private void CancelCustomerSearch()
    {
        // The field is cleared before cancelling, so the cancelled search's finally block does not
        // match it. The busy flag is reset here instead.
        var cancellation = _customerSearchCancellation;
        _customerSearchCancellation = null;
        cancellation?.Cancel();
        IsSearchingCustomers = false;
    }

    /// <summary>
    /// Checkout needs a customer or the general-customer option, at least one line, a quantity on
    /// each line, every line chargeable, a total above zero and, where required, an open register.
    /// </summary>
    private bool CanCheckout()
    {
        if (!IsGeneralCustomer && SelectedCustomer == null) return false;
        if (!ProductsToSale.Any()) return false;
        if (AnyQuantityIsNull()) return false;
        if (AnyLineIsNotChargeable()) return false;
        if (TotalSalePrice <= 0) return false;
        if (IsCashRegisterRequiredAndClosed) return false;
        return true;
    }

    private bool AnyQuantityIsNull() => ProductsToSale.Any(ps => ps.Quantity is null);

    private bool AnyLineIsNotChargeable() => ProductsToSale.Any(line => !line.IsChargeable);

    /// <summary>
    /// The first matching reason wins: a line that cannot be charged, then a closed register, then
    /// a zero total with lines in the cart. Otherwise the tooltip shows the shortcut.
    /// </summary>
    public string CheckoutToolTip =>
        AnyLineIsNotChargeable() ? "Hay líneas con una cantidad que no se puede cobrar" :
        IsCashRegisterRequiredAndClosed ? "No hay una caja abierta" :
        ProductsToSale.Any() && TotalSalePrice <= 0 ? "El total de la venta es 0. Para regalar productos sin venta, usa \"Reducir stock\" en Productos" :
        "Cobrar (F3)";
}
