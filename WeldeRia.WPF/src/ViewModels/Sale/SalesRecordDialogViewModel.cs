using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Serilog;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Common;
using WeldeRia.EntityFramework.Queries.Returns;
using WeldeRia.EntityFramework.Queries.SalesRecord;
using WeldeRia.EntityFramework.Queries.Sale;
using WeldeRia.EntityFramework.Queries.CashRegister;
using WeldeRia.EntityFramework.Queries.Customers;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Printing;
using WeldeRia.WPF.Stores;
using MaterialDesignThemes.Wpf;

namespace WeldeRia.WPF.ViewModels.Sale;

public partial class SalesRecordDialogViewModel : ObservableObject, IDisposable
{
    private const int PageSize = 10;

    public const string ProLockedResult = "pro-locked";

    private static readonly TimeSpan CustomerSearchDelay = TimeSpan.FromMilliseconds(275);

    public int SaleIdSelected { get; set; }

    [ObservableProperty]
    private bool isProVersion;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailsTitle))]
    private int? _selectedSaleNumber;

    public string DetailsTitle => SelectedSaleNumber is int number
        ? SaleNumbering.Describe(number)
        : "Detalles de venta";

    [ObservableProperty]
    private bool _hasSelectedSalePayment;

    [ObservableProperty]
    private bool _hasSelectedSaleDiscount;

    [ObservableProperty]
    private bool _hasSelectedSaleReturns;

    /// <summary>False for a sale that has been returned in full, which has nothing left to
    /// return; the button is then saying something that could not happen.</summary>
    [ObservableProperty]
    private bool _canReturnSelectedSale;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReturnNotice))]
    private string _returnNotice = string.Empty;

    public bool HasReturnNotice => ReturnNotice.Length > 0;

    /// <summary>
    /// The return in progress, shown where the sale's detail was. Null with a sale
    /// selected means "show that sale", never "leave the place".
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReturning))]
    private SaleReturnViewModel? _returnPanel;

    public bool IsReturning => ReturnPanel is not null;

    /// <summary>
    /// Set when a return was registered. The bill still on screen no longer says
    /// what the sale is worth, so the dialog says so when it closes: the caller
    /// repaints the sales behind it (a year of a business's sales is too many
    /// rows to re-read on every return to keep them true). A sale only viewed
    /// sets nothing.
    /// </summary>
    public bool RegisteredReturns { get; private set; }

    public ObservableCollection<string> SelectedSalePaymentLines { get; } = new();

    public ObservableCollection<string> SelectedSaleDiscountLines { get; } = new();

    public ObservableCollection<SaleReturnItem> SelectedSaleReturns { get; } = new();

    private readonly SalesRecordFilter _filter = new();

    /// <summary>The users that can be filtered by. The first option is "Todos".</summary>
    public ObservableCollection<UserFilterOption> UserOptions { get; } = new();

    /// <summary>Whose sales are on screen. Fixed when this session cannot see every sale.</summary>
    [ObservableProperty]
    private UserFilterOption? _selectedUserOption;

    [ObservableProperty]
    private bool _isUserFilterFixed;

    /// <summary>Suppresses the reload while the options are being filled and the filter is
    /// set to this session's own user, so opening the record does not query twice.</summary>
    private bool _isSelectingUserInternally;

    private UserDirectory _users = UserDirectory.Empty;

    private bool _isSettingSearchTextInternally;

    /// <summary>Set by the first load. An approval swaps the view out and back, and that second
    /// Loaded must keep the page, the filter and the sale on screen.</summary>
    private bool _loaded;

    public ObservableCollection<SalesRecordItem> SalesRecords { get; } = new();

    /// <summary>The selected sale's lines, in the order they were sold.</summary>
    public ObservableCollection<SaleDetailItem> CurrentSaleDetails { get; } = new();

    public ObservableCollection<Customer> CustomerSuggestions { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GoToNextPageCommand)), NotifyCanExecuteChangedFor(nameof(GoToPreviousPageCommand)),
     NotifyCanExecuteChangedFor(nameof(GoToCustomPageCommand)), NotifyCanExecuteChangedFor(nameof(ApplyFiltersCommand)),
     NotifyPropertyChangedFor(nameof(HasNoResults)), NotifyPropertyChangedFor(nameof(HasResults)), NotifyCanExecuteChangedFor(nameof(ConfirmCustomerCommand))]
    private bool _isLoading = true;

    public bool HasNoResults => !IsLoading && TotalPages == 0;
    public bool HasResults => !IsLoading && TotalPages > 0;

    [ObservableProperty]
    private string _selectedSaleUserLine = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoResults), nameof(HasResults))]
    private int _totalPages;

    [ObservableProperty]
    private int? _currentPage;

    [ObservableProperty]
    private string? _pageInput;

    [ObservableProperty]
    private bool _isSuggestionsOpen;

    [ObservableProperty]
    private string? _searchText;

    [ObservableProperty]
    private DateTime? _startDate;

    [ObservableProperty]
    private DateTime? _endDate;

    [ObservableProperty]
    private bool _showsUsers;

    private readonly SalesRecordPaginationQuery _query;
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;
    public readonly PdfExportService PdfExportService;
    public readonly SettingsStore SettingsStore;
    public readonly ThermalPrinterService ThermalPrinterService;
    private readonly ExcelExportService _excelExportService;
    private readonly LicenseStore _licenseStore;
    private readonly AuthorizationService _authorization;
    private readonly CashDrawerService _drawer;

    /// <summary>The cashier the return is recorded under.</summary>
    private readonly UserSessionStore _session;

    /// <summary>Who sold the sales on screen, and the names the detail dialogs show.</summary>
    private readonly UserQuery _userQuery;

    /// <summary>
    /// The supervisor whose authorization opened the return, kept while the sale is on
    /// screen so pressing the sale again keeps it. Null when the return was registered
    /// alone.
    /// </summary>
    private int? _returnAuthorizedById;

    private readonly SaleReturnQuery _returnQuery;

    /// <summary>Retained so a return is never registered without the register being asked again.</summary>
    private readonly CashSessionQuery _cashSessionQuery;

    public SalesRecordDialogViewModel(
        SalesRecordPaginationQuery query,
        IDbContextFactory<ZenravanDbContext> contextFactory,
        PdfExportService pdfExportService,
        SettingsStore settingsStore,
        ExcelExportService excelExportService,
        LicenseStore licenseStore,
        ThermalPrinterService thermalPrinterService,
        SaleReturnQuery returnQuery,
        CashSessionQuery cashSessionQuery,
        AuthorizationService authorization,
        UserSessionStore session,
        UserQuery userQuery,
        CashDrawerService drawer)
    {
        _authorization = authorization;
        _drawer = drawer;
        _session = session;
        _userQuery = userQuery;
        _returnQuery = returnQuery;
        _cashSessionQuery = cashSessionQuery;
        _query = query;
        _contextFactory = contextFactory;
        PdfExportService = pdfExportService;
        SettingsStore = settingsStore;
        ThermalPrinterService = thermalPrinterService;
        _excelExportService = excelExportService;
        _licenseStore = licenseStore;
        IsProVersion = _licenseStore.IsProVersion;
        _licenseStore.LicenseChanged += OnLicenseChanged;
        TicketFormats = TicketPapers.Menu(settingsStore.Paper, WindowsRegionPaper.Sheet());
    }

    private void OnLicenseChanged()
    {
        IsProVersion = _licenseStore.IsProVersion;
    }

    public IReadOnlyList<TicketFormatChoice> TicketFormats { get; }

    public void Dispose() => _licenseStore.LicenseChanged -= OnLicenseChanged;


    /// <summary>
    /// Who sold what this loads, so a cashier sees their own sales and not every one that
    /// came before them. Only worth reading with more than one user; a plain cashier's
    /// business never looks.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        if (_loaded) return;
        _loaded = true;
        await LoadUsersAsync();
        await GoToPageAsync(1);
    }

    private async Task LoadUsersAsync()
    {
        // Without cashiers, ShowsUsers stays false. Rows, exports and details then carry no user
        // names, and _users stays empty.
        if (!_session.HasCashiers)
        {
            // Someone without cashiers signs in as themselves, so this audit has exactly
            // one possible answer to offer.
            return;
        }

        try
        {
            UsersSnapshot users = await _userQuery.GetAsync();
            // The owner, if present, is put before the cashiers in the directory that names users
            // and builds the filter options.
            _users = new UserDirectory(users.Owner is null
                ? users.Cashiers
                : users.Cashiers.Prepend(users.Owner));
        }
        catch (Exception ex)
        {
            // A filter that falls back to showing everything gets read as "every user
            // sold these", which is not what the cashier asked to see, so the failure is
            // logged and the filter is left.
            Log.Warning(ex, "Could not read the users for the sales record");
            return;
        }

        UserOptions.Clear();
        foreach (UserFilterOption option in _users.FilterOptions())
        {
            UserOptions.Add(option);
        }

        // The flag is raised while the options are filled and the starting option is chosen.
        // Otherwise OnSelectedUserOptionChanged would reload the page before LoadAsync does its
        // own first load.
        _isSelectingUserInternally = true;
        if (_session.AreUsersOn && !_session.Allows(UserPermissions.ViewOthersSales)
            && _session.Current is SignedInUser me)
        {
            // Ids, not the session's objects: the picker below is a different entity
            // instance from the same row, and reference equality cannot match them.
            _filter.OnlyUserId = me.Id;
            // Set before the selection changes, so OnSelectedUserOptionChanged ignores this and
            // every later pick. The fixed user sits in OnlyUserId, which the picker never writes.
            IsUserFilterFixed = true;
            SelectedUserOption = UserOptions.FirstOrDefault(option => option.UserId == me.Id);
        }
        else
        {
            SelectedUserOption = UserOptions[0];
        }
        _isSelectingUserInternally = false;

        // Set last so that pages loaded before the user names were read do not show empty cashier
        // columns.
        ShowsUsers = true;
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task ApplyFiltersAsync()
    {
        // The range is inclusive of the whole end day, so a day's sales are there whatever
        // time they were made; the query compares instants and not the dates it is given.
        _filter.StartDate = StartDate?.ToUniversalTime();
        // Widens the end date to the last tick of that day before converting to UTC. For example,
        // an end date of the 10th becomes 23:59:59.9999999 local time on the 10th. Without this,
        // the range would stop at midnight at the start of the day and drop that day's sales.
        _filter.EndDate = EndDate?.Date.AddDays(1).AddTicks(-1).ToUniversalTime();

        await GoToPageAsync(1);
    }

    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private async Task GoToNextPageAsync()
    {
        await GoToPageAsync(CurrentPage!.Value + 1);
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private async Task GoToPreviousPageAsync()
    {
        await GoToPageAsync(CurrentPage!.Value - 1);
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task GoToCustomPageAsync()
    {
        if (!int.TryParse(PageInput, out int page) || page < 1 || page > TotalPages)
        {
            MessageBox.Show($"Número de página no válido. Por favor, ingrese un número de página entre 1 y {TotalPages}", "Página inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await GoToPageAsync(page);
    }

    private void CancelCustomerSearch()
    {
        // The field is cleared before cancelling, so a search whose finally block runs during the
        // cancel does not see itself as current.
        CancellationTokenSource? previous = _customerSearchCancellation;
        _customerSearchCancellation = null;
        previous?.Cancel();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SearchCustomersAsync()
    {
        // Text set by a confirmed pick must not start a search that would reopen the suggestions.
        if (_isSettingSearchTextInternally)
        {
            return;
        }

        CancelCustomerSearch();

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            CustomerSuggestions.Clear();
            IsSuggestionsOpen = false;
            // Reloads only when the cleared text had been filtering by customer or sale number.
            // Clearing text that was never confirmed costs no query.
            if (_filter.CustomerId is not null || _filter.SaleNumber is not null)
            {
                _filter.CustomerId = null;
                _filter.SaleNumber = null;
                await GoToPageAsync(1);
            }

            return;
        }

        var cancellation = new CancellationTokenSource();
        _customerSearchCancellation = cancellation;
        string term = SearchText;
        try
        {
            // Debounce typing. RelayCommand's AllowConcurrentExecutions enables cancellation.
            await Task.Delay(CustomerSearchDelay, cancellation.Token);

            List<Customer> customers = await _query.CustomerFilterQuery(term);
            // The query does not take the token, so a cancel that arrives while it runs is checked
            // here. This keeps a stale result from replacing newer suggestions.
            cancellation.Token.ThrowIfCancellationRequested();

            CustomerSuggestions.Clear();
            foreach (Customer customer in customers)
            {
                CustomerSuggestions.Add(customer);
            }

            IsSuggestionsOpen = CustomerSuggestions.Count > 0;
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke superseded this one; the new search owns the list now.
        }
        finally
        {
            // Only clears the field if it still holds this search's source. A newer keystroke may
            // already have put its own source there, and clearing that one would stop the next
            // keystroke from cancelling it.
            if (ReferenceEquals(_customerSearchCancellation, cancellation))
            {
                _customerSearchCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// A suggestion was chosen. Filters down to that customer, starting again at the
    /// first page.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task ConfirmCustomerAsync(Customer? selected)
    {
        CloseSuggestions();
        if (selected is null)
        {
            return;
        }

        // Set through the guard so the customer's name in the box does not start a new search for
        // that name.
        SetSearchTextInternally(selected.CustomerName);
        _filter.CustomerId = selected.Id;
        // A customer and a sale number exclude each other; choosing one clears the other.
        _filter.SaleNumber = null;
        await GoToPageAsync(1);
    }

    /// <summary>
    /// `venta N`. Looks the number up first so an absent one is said so, and shows the sale
    /// itself when there is exactly one, which is the difference between finding it and
    /// making the cashier find it in a one-row list.
    /// </summary>
    public async Task SearchSaleNumberAsync(int number)
    {
        // Ignored while a page loads so that the search does not race the load over SalesRecords
        // and the filter.
        if (IsLoading)
        {
            return;
        }

        CancelCustomerSearch();
        CloseSuggestions();

        bool exists;
        try
        {
            exists = await _query.SaleNumberExistsAsync(number);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al buscar la venta: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (!exists)
        {
            MessageBox.Show($"No hay ninguna venta con el N.º {number}.", "Buscar venta", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _filter.SaleNumber = number;
        await GoToPageAsync(1);

        // A single match is opened directly. With several or none, the list is left for the
        // cashier.
        if (SalesRecords.Count == 1)
        {
            await SalesRecords[0].ShowSaleDetailsCommand.ExecuteAsync(null);
        }
    }

    private async Task GoToPageAsync(int page)
    {
        // IsLoading disables paging, filtering and customer confirmation through their CanExecute
        // checks. It is cleared in finally, so a failed load does not leave the dialog locked.
        IsLoading = true;

        try
        {
            var pagination = new PaginationInfo(PageSize, page);
            PagedResult<SalesRecordPageRow> paginatedResult = await _query.GetPagedSaleRowsAsync(pagination, _filter);

            SalesRecords.Clear();
            foreach (SalesRecordPageRow row in paginatedResult.Data)
            {
                Domain.Models.Sale sale = row.Sale;
                List<SalePaymentPart> payments = sale.Payments
                    .OrderBy(p => p.Id)
                    .Select(p => SalePaymentMapping.ToPart(p))
                    .ToList();
                decimal total = row.TotalSaleAmount;

                SalesRecords.Add(new SalesRecordItem(this)
                {
                    Id = sale.Id,
                    Number = sale.Number,
                    SaleDateTime = sale.SaleDateTime.ToLocalTime(),
                    StoredPaymentMethod = sale.PaymentMethod,
                    // In the money that was handed over, which is what the ledger says.
                    PaymentMethod = CheckoutPayment.TouchesOtherCurrency(payments)
                        ? CheckoutPayment.Summarize(sale.PaymentMethod, payments, CultureInfo.CurrentCulture, SettingsStore.CurrencySymbol)
                        : sale.PaymentMethod,
                    TotalSaleAmount = total,
                    SaleDiscount = sale.DiscountAmount,
                    CashRounding = sale.CashRounding,
                    SaleDiscountLabel = SaleTicketExportData.LabelSaleDiscount(sale),
                    CustomerName = sale.CustomerId is not null ? sale.CustomerNameSnapshot : "Cliente general",
                    CashierName = ShowsUsers ? _users.NameOf(sale.UserId) : null,
                });
            }

            // One query for the summaries of every sale on the page. Sales without returns are
            // simply absent from the dictionary and get null.
            Dictionary<int, SaleReturnSummary> returns = await _returnQuery.GetSummariesAsync(
                paginatedResult.Data.Select(row => row.Sale.Id).ToList());
            foreach (SalesRecordItem row in SalesRecords)
            {
                row.ApplyReturns(returns.TryGetValue(row.Id, out SaleReturnSummary summary) ? summary : null);
            }

            // Whatever is shown belongs to the page, so loading one tears the detail down
            // with it; a sale only leaves its detail through its own screen.
            CurrentSaleDetails.Clear();
            // Zero means no sale is selected, and OpenReturnAsync refuses to act on it.
            SaleIdSelected = 0;
            SelectedSaleNumber = null;
            SelectedSalePaymentLines.Clear();
            HasSelectedSalePayment = false;
            SelectedSaleDiscountLines.Clear();
            HasSelectedSaleDiscount = false;
            SelectedSaleReturns.Clear();
            HasSelectedSaleReturns = false;
            CanReturnSelectedSale = false;
            ReturnNotice = string.Empty;
            SelectedSaleUserLine = string.Empty;
            
            TotalPages = paginatedResult.TotalPages;
            // With no results, there is no current page. That null makes both the next and
            // previous checks false, because comparisons with null are false.
            CurrentPage = paginatedResult.TotalPages > 0 ? page : null;
            PageInput = CurrentPage?.ToString();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar las ventas: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanGoToNextPage() => !IsLoading && CurrentPage < TotalPages;
    
    private bool CanGoToPreviousPage() => !IsLoading && CurrentPage > 1;

    private bool CanInteract() => !IsLoading;

    private void SetSearchTextInternally(string? text)
    {
        _isSettingSearchTextInternally = true;
        SearchText = text;
        _isSettingSearchTextInternally = false;
    }

    partial void OnSearchTextChanged(string? value)
    {
        if (_isSettingSearchTextInternally)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            CancelCustomerSearch();
            CustomerSuggestions.Clear();
            IsSuggestionsOpen = false;
        }
    }

    partial void OnSelectedUserOptionChanged(UserFilterOption? value)
    {
        // A fixed filter never changes, and internal selection is followed by the caller's own
        // load.
        if (_isSelectingUserInternally || IsUserFilterFixed)
        {
            return;
        }

        _filter.UserId = value?.UserId;
        // Fire-and-forget because a property callback cannot await. GoToPageAsync catches its own
        // errors.
        _ = GoToPageAsync(1);
    }

    [RelayCommand]
    private async Task ExportToPdf()
    {
        // Yields first, so the command returns before the export's blocking dialogs and file
        // writes begin.
        await Task.Yield();
        await ExportAsync(isPdf: true);
    }

    [RelayCommand]
    private async Task ExportToExcel()
    {
        await Task.Yield();
        await ExportAsync(isPdf: false);
    }

    private async Task ExportAsync(bool isPdf)
    {
        // Without the Pro license, the root dialog closes with ProLockedResult so the caller can
        // show the upgrade prompt.
        if (!_licenseStore.IsProVersion)
        {
            DialogHost.Close("RootDialog", ProLockedResult);
            return;
        }

        string formatLabel = isPdf ? "PDF" : "Excel";

        try
        {
            // Load ALL data matching current filter, not just the current page.
            List<Domain.Models.Sale> sales = await _query.GetAllSalesAsync(_filter);

            // Every return whose original sale is inside the filter.
            List<SaleReturnExportData> returnsToExport = (await _returnQuery.GetReturnsForExportAsync(
                    _filter.StartDate, _filter.EndDate, _filter.CustomerId, _filter.SaleNumber,
                    _filter.OnlyUserId ?? (_filter.SaleNumber is not null ? null : _filter.UserId)))
                .Select(row => SaleReturnExportData.From(
                    row, CultureInfo.CurrentCulture, SettingsStore.CurrencySymbol))
                .ToList();

            // An export goes ahead when it has returns even with no sales, since the returns are
            // listed on their own.
            if (sales.Count == 0 && returnsToExport.Count == 0)
            {
                MessageBox.Show("No hay ventas para exportar.", $"Exportar a {formatLabel}", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DateTime generationDate = DateTime.Now;
            string extension = isPdf ? "pdf" : "xlsx";
            var saveFileDialog = new SaveFileDialog
            {
                Filter = isPdf ? "Documento PDF (*.pdf)|*.pdf" : "Archivo Excel (*.xlsx)|*.xlsx",
                FileName = $"RegistroVentas_{DateTimeDisplayService.Current.FileStamp(generationDate)}.{extension}",
                DefaultExt = extension,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // A cancelled save dialog ends the export quietly, before the return summaries are
            // read.
            if (saveFileDialog.ShowDialog() != true) return;

            // Returns the sold ones carry, one query for all of them.
            Dictionary<int, SaleReturnSummary> returns = await _returnQuery.GetSummariesAsync(
                sales.Select(sale => sale.Id).ToList());
            List<SalesRecordExportData> salesToExport = sales.Select(s => new SalesRecordExportData
            {
                SaleNumber = s.Number,
                SaleDateTimeLocal = s.SaleDateTime.ToLocalTime(),
                PaymentMethod = CheckoutPayment.Summarize(
                    s.PaymentMethod,
                    s.Payments.OrderBy(payment => payment.Id).Select(payment => SalePaymentMapping.ToPart(payment)).ToList(),
                    CultureInfo.CurrentCulture, SettingsStore.CurrencySymbol),
                Reference = CheckoutPayment.DescribeReferences(
                    s.PaymentMethod,
                    s.Payments.OrderBy(payment => payment.Id).Select(payment => SalePaymentMapping.ToPart(payment)).ToList()),
                CustomerName = s.CustomerId is not null ? s.CustomerNameSnapshot : "Cliente general",
                TotalSaleAmount = s.SaleDetails.Sum(sd => sd.LineTotal),
                DiscountAmount = s.SaleDetails.Sum(sd => sd.LineDiscount) + s.DiscountAmount,
                CashRounding = s.CashRounding,
                ReturnLabel = returns.TryGetValue(s.Id, out SaleReturnSummary summary)
                    ? SaleReturns.ExportLabel(summary.Status)
                    : string.Empty,
                UserName = ShowsUsers ? _users.Describe(s.UserId) : null,
            }).ToList();

            string filterDescription = BuildFilterDescription();
            string currencySymbol = SettingsStore.CurrencySymbol;
            if (isPdf)
            {
                PdfExportService.ExportSalesRecordToPdf(
                    salesToExport, returnsToExport, saveFileDialog.FileName,
                    generationDate, filterDescription, currencySymbol, ShowsUsers);
            }
            else
            {
                _excelExportService.ExportSalesRecordToExcel(
                    salesToExport, returnsToExport, saveFileDialog.FileName,
                    generationDate, filterDescription, currencySymbol, ShowsUsers);
            }

            ExportedFile.Open(saveFileDialog.FileName);
            MessageBox.Show($"{formatLabel} generado exitosamente en:\n{saveFileDialog.FileName}", "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al generar el {formatLabel}:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private string BuildFilterDescription()
    {
        // A sale number is a search for one sale, so "registro de ventas" is the wrong thing
        // to call the export.
        if (_filter.SaleNumber is int number)
        {
            return SaleNumbering.Describe(number);
        }

        string customerFilter = _filter.CustomerId is not null && !string.IsNullOrWhiteSpace(SearchText)
            ? SearchText
            : "Todos";

        string start = _filter.StartDate.HasValue ? DateTimeDisplayService.Current.Date(_filter.StartDate.Value.ToLocalTime()) : "Inicio";
        string end = _filter.EndDate.HasValue ? DateTimeDisplayService.Current.Date(_filter.EndDate.Value.ToLocalTime()) : "Hoy";
        string userFilter = ShowsUsers
            ? $"  |  Usuario: {_users.NameOf(_filter.OnlyUserId ?? _filter.UserId) ?? "Todos"}"
            : string.Empty;

        return $"Cliente: {customerFilter}{userFilter}  |  Desde: {start}  |  Hasta: {end}";
    }

    /// <summary>Who sold or authorized a sale, or Null when the business has no one else to show.</summary>
    private string? DescribeWho(int? userId, int? authorizedById)
    {
        // No name for the seller means no line at all, so the authorizer is never shown alone.
        string? who = _users.NameOf(userId);
        if (who is null)
        {
            return null;
        }

        string? authorizer = _users.NameOf(authorizedById);
        return authorizer is null ? who : $"{who} · autorizó {authorizer}";
    }

    public async Task LoadSaleDetails(int saleId)
    {
        CurrentSaleDetails.Clear();
        SelectedSalePaymentLines.Clear();
        SelectedSaleDiscountLines.Clear();
        SelectedSaleReturns.Clear();
        ReturnNotice = string.Empty;

        Domain.Models.Sale sale;
        List<SaleDetail> rows;
        List<SalePaymentPart> payments;
        HashSet<int> bulkProductIds;
        {
            using var context = _contextFactory.CreateDbContext();
            // The lines are read from sale.SaleDetails inside this block, so the context must
            // still be alive while they load.
            sale = await context.Sales.SingleOrDefaultAsync(s => s.Id == saleId)
                ?? throw new Exception("Sale not found in LoadSaleDetails.");
            rows = [.. sale.SaleDetails];
            payments = ReadPayments(context, saleId);
            // Whether each priced by the box: the reprint asks, and the sale has no
            // say of its own about how its product reads on a ticket now.
            bulkProductIds = BulkProductIds(context, rows);
        }

        SelectedSaleUserLine = ShowsUsers ? $"Usuario: {_users.Describe(sale.UserId)}" : string.Empty;

        foreach (string line in CheckoutPayment.DescribeParts(payments, CultureInfo.CurrentCulture, SettingsStore.CurrencySymbol))
        {
            SelectedSalePaymentLines.Add(line);
        }
        HasSelectedSalePayment = SelectedSalePaymentLines.Count > 0;

        // How much of each line was handed back before, so the lines say what is left to
        // return and the form below cannot offer what was already returned.
        List<SaleReturnView> returns = await _returnQuery.GetReturnsAsync(saleId);
        var returnedByLine = returns
            .SelectMany(saleReturn => saleReturn.Lines)
            .GroupBy(line => line.SaleDetailId)
            .ToDictionary(group => group.Key, group => group.Sum(line => line.Quantity));

        CultureInfo culture = CultureInfo.CurrentCulture;
        // Every amount in the detail uses the main currency symbol and the current culture.
        string Money(decimal amount) => ForeignMoney.MainText(SettingsStore.CurrencySymbol, amount, culture);

        foreach (SaleDetail detail in rows)
        {
            // A line never returned gets 0 from TryGetValue.
            returnedByLine.TryGetValue(detail.Id, out decimal returned);

            SaleTicketLineData line = SaleTicketLineData.From(
                detail,
                isBulk: detail.ProductId is int productId && bulkProductIds.Contains(productId));
            var item = new SaleDetailItem
            {
                ProductName = detail.ProductName,
                // The price as it was when the line was rung, with the name of whoever
                // authorized it. Empty for a line the catalog priced, which is most of them.
                ListPriceText = detail.ListUnitPrice is decimal listed
                    ? ChangedPriceRule.ListPriceText(listed, culture)
                    : string.Empty,
                PriceChangeAuthorizedText = detail.ListUnitPrice is not null && ShowsUsers
                    && _users.NameOf(detail.PriceChangeAuthorizedById) is string authorizer
                        ? $"Autorizó: {authorizer}"
                        : string.Empty,
                Quantity = detail.Quantity,
                Price = line.UnitPrice,
                SubTotal = line.Amount,
                DiscountText = line.HasDiscount
                    ? $"{line.DiscountLabel}: −{Money(line.Discount)} · antes {Discounts.EachPrice(line.Price, line.IsBulk, culture, SettingsStore.CurrencySymbol)}"
                    : string.Empty,
                ReturnedText = returned <= 0
                    ? string.Empty
                    : returned >= detail.Quantity
                        ? "Devolvió todo"
                        : $"Devolvió {QuantityInput.Render(returned, culture)}",
            };

            CurrentSaleDetails.Add(item);
        }

        decimal listDiscount = rows.Sum(detail => detail.LineDiscount);
        if (sale.DiscountAmount > 0 || sale.CashRounding != 0)
        {
            // Rebuilds the total before the sale discount and rounding. For example, lines of 100,
            // rounding of +0.50 and a discount of 10 give 100 − 0.50 + 10 = 109.50.
            decimal beforeExtraDiscount = rows.Sum(detail => detail.LineTotal) - sale.CashRounding + sale.DiscountAmount;
            SelectedSaleDiscountLines.Add($"Subtotal: {Money(beforeExtraDiscount)}");
        }
        if (sale.DiscountAmount > 0)
        {
            SelectedSaleDiscountLines.Add($"{SaleTicketExportData.LabelSaleDiscount(sale)}: −{Money(sale.DiscountAmount)}");
        }
        if (sale.CashRounding != 0)
        {
            SelectedSaleDiscountLines.Add($"Redondeo: {CashRounding.Signed(sale.CashRounding, culture, SettingsStore.CurrencySymbol)}");
        }
        if (listDiscount > 0)
        {
            // The line discounts and the sale discount together. This appears only when the lines
            // had discounts of their own.
            SelectedSaleDiscountLines.Add($"Descontado en total: {Money(listDiscount + sale.DiscountAmount)}");
        }
        if (SelectedSaleDiscountLines.Count > 0 && ShowsUsers)
        {
            if (_users.NameOf(sale.DiscountAuthorizedById) is string authorizer)
            {
                SelectedSaleDiscountLines.Add($"Autorizó: {authorizer}");
            }
        }
        HasSelectedSaleDiscount = SelectedSaleDiscountLines.Count > 0;

        // The stored time is marked as UTC before conversion. An unspecified kind would otherwise
        // be treated as local and left unshifted.
        DateTime saleDateTime = DateTime.SpecifyKind(sale.SaleDateTime, DateTimeKind.Utc).ToLocalTime();
        string customerName = sale.CustomerId is not null ? sale.CustomerNameSnapshot : "Cliente general";

        foreach (SaleReturnView saleReturn in returns)
        {
            SelectedSaleReturns.Add(new SaleReturnItem(
                this, saleReturn, sale.Id, sale.Number, saleDateTime, customerName, returns.Count == 1,
                ShowsUsers ? DescribeWho(saleReturn.UserId, saleReturn.AuthorizedById) : null,
                ShowsUsers ? _users.NameOf(saleReturn.UserId) : null));
        }
        HasSelectedSaleReturns = SelectedSaleReturns.Count > 0;

        // True while any line has quantity left to return. For example, a line of 3 with 3
        // returned and another of 2 with 1 returned still allows a return.
        CanReturnSelectedSale = rows.Any(detail => detail.Quantity > (returnedByLine.TryGetValue(detail.Id, out decimal returned) ? returned : 0m));
    }

    /// <summary>
    /// Opens the return form for the sale on screen. Asks for the supervisor's PIN first:
    /// a cashier may sell but may not put a sale's money back.
    /// </summary>
    [RelayCommand]
    private async Task OpenReturnAsync()
    {
        // Needs a sale on screen, and no return form already open.
        if (SaleIdSelected == 0 || IsReturning)
        {
            return;
        }

        Authorization? authorization = await _authorization.RequestAsync(
            UserPermissions.AnnulAndReturn, "Anular ventas");
        if (authorization is null)
        {
            return;
        }

        // Null when the acting user was allowed without a supervisor, so the return records no
        // authorizer.
        _returnAuthorizedById = authorization.AuthorizedBy?.Id;

        await ShowReturnPanelAsync(SaleIdSelected);
    }

    /// <summary>
    /// Reads the sale to return, registers it when the form is committed and points the
    /// list at the sale afterwards. The form can ask to be reloaded, which reads the sale
    /// again from the source.
    /// </summary>
    private async Task ShowReturnPanelAsync(int saleId)
    {
        ReturnableSale? sale;
        bool registerOpen;
        try
        {
            sale = await _returnQuery.GetReturnableSaleAsync(saleId);
            // The register is checked with the sale, and again on every reload. A register closed
            // after the form opened is then seen before saving.
            registerOpen = await _cashSessionQuery.GetOpenSessionAsync() is not null;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar la venta: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            ReturnPanel = null;
            return;
        }

        // A sale that can no longer be returned leaves the detail on screen rather than an empty
        // form.
        if (sale is null)
        {
            ReturnPanel = null;
            return;
        }

        ReturnNotice = string.Empty;

        ReturnPanel = new SaleReturnViewModel(
            sale,
            _returnQuery,
            () => CashRegisterGate.RequiresOpenSessionToSell(_licenseStore.IsProVersion, SettingsStore.RequireOpenCashRegister),
            registerOpen: registerOpen,
            onSaved: saleReturn => AfterReturnAsync(saleId, saleReturn),
            reloadForm: () => ShowReturnPanelAsync(saleId),
            goBack: () => ReturnPanel = null,
            SettingsStore.CurrencySymbol,
            SettingsStore.CashRounding)
        {
            // Whose till and whose hand the return records: the entity does not know
            // which session is running.
            UserId = _session.ActingUserId,
            AuthorizedById = _returnAuthorizedById,
        };
    }

    private async Task AfterReturnAsync(int saleId, Domain.Models.SaleReturn saleReturn)
    {
        // A refund in cash takes the money out of the drawer; a card does not open it.
        RegisteredReturns = true;
        ReturnPanel = null;
        // Only a refund method and amount that call for the drawer open it.
        if (CashDrawer.OpensFor(saleReturn.RefundMethod, saleReturn.RefundAmount))
        {
            await _drawer.OpenAfterAsync("La devolución se guardó.");
        }

        try
        {
            await LoadSaleDetails(saleId);
            // The list behind it says what the sale is now worth.
            Dictionary<int, SaleReturnSummary> returns = await _returnQuery.GetSummariesAsync([saleId]);
            // The row is absent when the list moved on to another page, and then nothing is
            // updated.
            SalesRecordItem? row = SalesRecords.FirstOrDefault(item => item.Id == saleId);
            row?.ApplyReturns(returns.TryGetValue(saleId, out SaleReturnSummary summary) ? summary : null);
        }
        catch (Exception reload)
        {
            // The sale behind it is still the one shown, so the notice still says something true.
            Log.Error(reload, "Showing sale {SaleId} again after its return failed", saleId);
        }

        // Read from what was saved, never from what was on screen.
        ReturnNotice = saleReturn.CompletesSale ? "Venta anulada" : "Devolución registrada";
    }

    private void CloseSuggestions()
    {
        IsSuggestionsOpen = false;
        CustomerSuggestions.Clear();
    }

    /// <summary>
    /// The sale's payments, read directly from their own table.
    /// </summary>
    public async Task<List<SalePaymentPart>> GetSalePaymentsAsync(int saleId)
    {
        // Runs on a worker thread because ReadPayments queries synchronously.
        return await Task.Run(() =>
        {
            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            return ReadPayments(context, saleId);
        });
    }

    private static List<SalePaymentPart> ReadPayments(ZenravanDbContext context, int saleId)
    {
        return context.SalePayments
            .Where(p => p.SaleId == saleId)
            .OrderBy(p => p.Id)
            .AsEnumerable()
            .Select(p => SalePaymentMapping.ToPart(p))
            .ToList();
    }

    private CancellationTokenSource? _customerSearchCancellation;

    /// <summary>
    /// What the closing "Cliente" block reads, or Null with <see cref="SettingsStore.ShowTicketCustomerBalance"/>
    /// off.
    /// </summary>
    internal Task<SaleTicketBalance?> GetTicketBalanceAsync(int saleId) =>
        !SettingsStore.ShowTicketCustomerBalance
            ? Task.FromResult<SaleTicketBalance?>(null)
            : SaleTicketBalanceQuery.ReadAsync(_contextFactory, saleId, SettingsStore.ShowTicketPreviousBalance);

    /// <summary>
    /// What the bordered ticket reads.
    /// </summary>
    internal Task<TicketSheetDetails?> GetTicketSheetDetailsAsync(int saleId) =>
        TicketSheetQuery.ReadAsync(_contextFactory, saleId);

    public async Task<List<SaleTicketLineData>> GetSaleDetailsForExport(int saleId)
    {
        using var context = _contextFactory.CreateDbContext();
        Domain.Models.Sale sale = await context.Sales.SingleOrDefaultAsync(s => s.Id == saleId)
            ?? throw new Exception($"Sale {saleId} not found in GetSaleDetailsForExport.");

        HashSet<int> bulkProductIds = BulkProductIds(context, sale.SaleDetails);

        return [.. sale.SaleDetails.Select(detail =>
            SaleTicketLineData.From(
                detail,
                isBulk: detail.ProductId is int productId && bulkProductIds.Contains(productId)))];
    }

    /// <summary>
    /// Which of the lines' products are sold in bulk. A sale whose product is gone is not
    /// bulk: there is nothing left to say it was.
    /// </summary>
    private static HashSet<int> BulkProductIds(ZenravanDbContext context, IEnumerable<SaleDetail> details)
    {
        // Lines with no product id are left out, so they never count as bulk.
        List<int> productIds = details.Select(detail => detail.ProductId).OfType<int>().Distinct().ToList();
        return context.Products
            .AsNoTracking()
            .IgnoreAutoIncludes()
            .Where(product => productIds.Contains(product.Id) && product.SoldBy == SoldBy.Bulk)
            .Select(product => product.Id)
            .ToHashSet();
    }
}
