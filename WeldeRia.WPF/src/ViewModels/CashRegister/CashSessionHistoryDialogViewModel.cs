using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework.Common;
using WeldeRia.EntityFramework.Queries.CashRegister;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Converters;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.CashRegister;

public partial class CashSessionHistoryDialogViewModel : ObservableObject, IDisposable
{
    private const int PageSize = 10;
    public const string ProLockedResult = "pro-locked";

    [ObservableProperty]
    private bool isProVersion;

    [ObservableProperty]
    private bool showsUsers;

    [ObservableProperty]
    private bool hasSalesByUser;

    private UserDirectory? _users;

    public string Currency { get; }

    /// <summary>Hay una segunda divisa que listar bajo el efectivo esperado — el detalle del corte, no toda la tabla del historial.</summary>
    public bool HasSelectedForeignCash => SelectedCashCurrencies.Count > 1;

    /// <summary>Si ningún turno tuvo segunda divisa ni apertura, la línea de divisas se oculta en toda la tabla.</summary>
    public bool HasForeignHistory => Sessions.Any(s => s.Currencies.Any(c => c.ExpectedAmount.HasValue || c.OpeningAmount != 0));

    /// <summary>Si no hubo descuentos, la fila no estorba.</summary>
    public bool HasSelectedDiscounts => SelectedDiscounts > 0;

    /// <summary>Si el turno no redondeó nada (ninguna venta con efectivo), la fila no estorba.</summary>
    public bool HasSelectedCashRounding => SelectedCashRounding != 0;

    /// <summary>
    /// La cifra que entró al <b>total</b> del turno — la línea dice cuánto le corresponde al cliente. Se pinta
    /// con la misma cultura que el ticket de la venta.
    /// </summary>
    public CultureText SelectedCashRoundingText => new(provider => CashRounding.Signed(SelectedCashRounding, provider, Currency));

    /// <summary>Si el turno no tuvo efectivo devuelto, la fila no estorba.</summary>
    public bool HasSelectedCashRefunds => SelectedCashRefunds > 0;

    /// <summary>
    /// Había devoluciones — sin ellas este texto queda en blanco y la línea no aparece.
    /// </summary>
    public bool HasSelectedRefunds => SelectedRefundsText.Length > 0;

    /// <summary>
    /// Qué se exporta, escrito en el botón mismo.
    /// </summary>
    public string ExportScopeLabel => ShowOnlyCash ? "Exportar corte (solo efectivo)" : "Exportar corte (todo el turno)";

    public ObservableCollection<CashSessionHistoryItem> Sessions { get; } = [];
    public bool HasSelectedSession => SelectedSessionId != 0;

    /// <summary>
    /// Diferencia positiva del corte seleccionado; sin conteo no es ni sobrante ni faltante.
    /// </summary>
    public bool IsSelectedSurplus => SelectedDifferenceAmount > 0m;

    public bool IsSelectedShortfall => SelectedDifferenceAmount < 0m;

    /// <summary>
    /// Una diferencia cero dice que la caja cuadra, no "Sobrante".
    /// </summary>
    public string SelectedDifferenceLabel => SelectedDifferenceAmount switch
    {
        > 0 => "Sobrante",
        < 0 => "Faltante",
        // null = turno todavía abierto o cerrado sin conteo.
        null => "Caja abierta, sin conteo",
        _ => "La caja cuadra"
    };

    /// <summary>La diferencia tal como se muestra, nula si no hay conteo.</summary>
    public decimal? SelectedDifferenceDisplayAmount
        => SelectedDifferenceAmount is { } difference ? CashSessionTotals.ResolveDisplayDifference(difference) : null;

    public bool HasNoResults => !IsLoading && TotalPages == 0;

    public bool HasResults => !IsLoading && TotalPages > 0;

    public IReadOnlyList<CashCurrencyReport> SelectedCashCurrencies { get; private set; } = [];

    /// <summary>
    /// Totales del turno seleccionado por método de pago.
    /// </summary>
    public ObservableCollection<CashSalesByMethodItem> SelectedSalesByMethod { get; } = [];

    [ObservableProperty]
    private string selectedOpenedByText = string.Empty;

    [ObservableProperty]
    private string selectedClosedByText = string.Empty;

    /// <summary>
    /// Lo que el turno seleccionado movió fuera de una venta — retiros y depósitos, ya en el orden de captura.
    /// Se llena junto con <see cref="_selectedShiftOperations"/>, y solo desde
    /// <see cref="RebuildSelectedOperations"/>, para que la vista nunca lea una colección a medio recalcular.
    /// </summary>
    public ObservableCollection<ShiftOperationItem> SelectedOperations { get; } = [];

    /// <summary>Ventas del turno agrupadas por cajero. No vacía ⇒ el panel se muestra (y su columna en el PDF).</summary>
    public ObservableCollection<CashSalesByUserItem> SelectedSalesByUser { get; } = [];

    /// <summary>
    /// Conservado aparte de <see cref="SelectedOperations"/> para repintar al alternar solo-efectivo sin
    /// releer la base: el registro completo del turno.
    /// </summary>
    private IReadOnlyList<ShiftOperation> _selectedShiftOperations = [];

    /// <summary>
    /// Aviso del panel para explicar por qué la lista se quedó vacía — la mayoría de los cortes nunca tuvieron
    /// un retiro o depósito, o están bajo el filtro de solo-efectivo activo por defecto, y una tabla en blanco
    /// sin más explicación da la impresión de que falta información.
    /// </summary>
    public string? EmptyOperationsMessage => ShiftOperationPresentation.EmptyMessage(_selectedShiftOperations.Count, SelectedOperations.Count);

    /// <summary>Avisa de que la tabla quedó vacía también al alternar el filtro de efectivo, no solo al cambiar de corte.</summary>
    public bool HasNoOperations => EmptyOperationsMessage is not null;

    /// <summary>
    /// Puebla <see cref="SelectedOperations"/> desde <see cref="_selectedShiftOperations"/> aplicando el filtro
    /// y resuelve los nombres de usuario ahora — el <see cref="UserDirectory"/> ya está cargado para este
    /// momento (lo hace <see cref="LoadAsync"/> antes del primer corte).
    /// </summary>
    private void RebuildSelectedOperations()
    {
        // The list is cleared and refilled in one synchronous pass, then the empty-state
        // properties are raised, because they depend on the counts of both lists.
        SelectedOperations.Clear();

        foreach (var operation in ShiftOperations.ForDisplay(_selectedShiftOperations, ShowOnlyCash))
        {
            SelectedOperations.Add(ShiftOperationPresentation.ToItem(operation, _users, Currency));
        }

        OnPropertyChanged(nameof(EmptyOperationsMessage));
        OnPropertyChanged(nameof(HasNoOperations));
    }
    public bool CanViewExpectedCash { get; } // gated por el permiso "Ver montos esperados de sesiones"

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoToNextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToPreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToCustomPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyFiltersCommand))]
    [NotifyPropertyChangedFor(nameof(HasNoResults), nameof(HasResults))]
    private bool isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoResults), nameof(HasResults))]
    private int totalPages;

    [ObservableProperty]
    private int? currentPage;

    [ObservableProperty]
    private string? pageInput;

    [ObservableProperty]
    private DateTime? startDate;

    [ObservableProperty]
    private DateTime? endDate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSession))]
    [NotifyCanExecuteChangedFor(nameof(ExportToPdfCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportToExcelCommand))]
    private int selectedSessionId;

    [ObservableProperty]
    private DateTime selectedOpenedAtLocal;

    [ObservableProperty]
    private DateTime? selectedClosedAtLocal;

    [ObservableProperty]
    private decimal selectedOpeningAmount;

    [ObservableProperty]
    private decimal selectedCashSales;

    [ObservableProperty]
    private decimal selectedCustomerPayments;

    [ObservableProperty]
    private int selectedCustomerPaymentsCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDiscounts))]
    private decimal selectedDiscounts;

    /// <summary>El redondeo a la moneda de más baja denominación del turno — ya entra al total, o la caja no cuadra.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedCashRounding), nameof(SelectedCashRoundingText))]
    private decimal selectedCashRounding;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedCashRefunds))]
    private decimal selectedCashRefunds;

    private decimal _selectedRefundsTotal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedRefunds))]
    private string selectedRefundsText = string.Empty;

    [ObservableProperty]
    private decimal selectedCashIn;

    [ObservableProperty]
    private decimal selectedCashOut;

    [ObservableProperty]
    private decimal selectedExpectedAmount;

    [ObservableProperty]
    private decimal? selectedCountedAmount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedDifferenceLabel), nameof(SelectedDifferenceDisplayAmount), nameof(IsSelectedSurplus), nameof(IsSelectedShortfall))]
    private decimal? selectedDifferenceAmount;

    [ObservableProperty]
    private string? selectedOpeningNote;

    [ObservableProperty]
    private string? selectedClosingNote;

    [ObservableProperty]
    private bool selectedIsOpen;

    /// <summary>
    /// Filtro de solo-efectivo para las operaciones del turno seleccionado; al alternarlo se repinta la lista
    /// sin releer la base.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExportScopeLabel))]
    private bool showOnlyCash = true;

    partial void OnShowOnlyCashChanged(bool value) => RebuildSelectedOperations();

    private readonly UserSessionStore _session;
    private readonly LicenseStore _licenseStore;
    private readonly UserQuery _userQuery;

    private readonly CashSessionQuery _query;
    private readonly PdfExportService _pdfExportService;
    private readonly ExcelExportService _excelExportService;
    private readonly SettingsStore _settingsStore;

    public CashSessionHistoryDialogViewModel(CashSessionQuery query, PdfExportService pdfExportService, ExcelExportService excelExportService, SettingsStore settingsStore, LicenseStore licenseStore, UserSessionStore session, UserQuery userQuery)
    {
        CanViewExpectedCash = session.Allows(UserPermissions.ViewExpectedCash);
        _session = session;
        _userQuery = userQuery;
        _query = query;
        _pdfExportService = pdfExportService;
        _excelExportService = excelExportService;
        _settingsStore = settingsStore;
        _licenseStore = licenseStore;
        IsProVersion = _licenseStore.IsProVersion;
        _licenseStore.LicenseChanged += OnLicenseChanged;
        Currency = _settingsStore.CurrencySymbol;
    }

    private void OnLicenseChanged()
    {
        IsProVersion = _licenseStore.IsProVersion;
    }

    public void Dispose()
    {
        _licenseStore.LicenseChanged -= OnLicenseChanged;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (_session.HasCashiers)
        {
            try
            {
                var snapshot = await _userQuery.GetAsync();
                // When there is an owner, it is put at the front of the cashier list so the
                // directory can name shifts the owner opened or closed. If there is no owner, only
                // the cashiers are used.
                _users = new UserDirectory(snapshot.Owner is null ? snapshot.Cashiers
                    : snapshot.Cashiers.Prepend(snapshot.Owner));
                // This is set only after the directory is built. If the user read fails,
                // ShowsUsers stays false and _users stays null, so the name column, the by-cashier
                // panel and the report's user fields all stay off together.
                ShowsUsers = true;
            }
            catch (Exception ex)
            {
                // Sin los nombres la tabla sigue siendo útil, solo sin esa columna.
                Serilog.Log.Warning(ex, "Could not read the users for the cash history");
            }
        }

        // The first page is loaded only after the user directory exists, because NameUnderDate
        // reads _users while it builds each row.
        await GoToPageAsync(1);
    }

    /// <summary>
    /// Returns an empty string when there is no directory or no name. Callers test for that empty
    /// string to leave out the " · name" suffix.
    /// </summary>
    private string NameUnderDate(int? userId) => _users?.NameOf(userId) ?? string.Empty;

    private readonly CashSessionFilter _filter = new();

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task ApplyFiltersAsync()
    {
        _filter.StartDate = StartDate?.ToUniversalTime();
        // Turns the end date into the last tick of that local day before converting to UTC, so
        // every shift opened on the chosen end day still matches. For example, an end date of 14
        // March becomes 14 March 23:59:59.9999999 local time. The start date is converted as it
        // stands, so it begins at whatever time the picker carries.
        _filter.EndDate = EndDate?.Date.AddDays(1).AddTicks(-1).ToUniversalTime();

        await GoToPageAsync(1);
    }

    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private async Task GoToNextPageAsync() => await GoToPageAsync(CurrentPage!.Value + 1);

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private async Task GoToPreviousPageAsync() => await GoToPageAsync(CurrentPage!.Value - 1);

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task GoToCustomPageAsync()
    {
        if (!int.TryParse(PageInput, out int page) || page < 1 || page > TotalPages)
        {
            System.Windows.MessageBox.Show(
                $"Número de página no válido. Por favor, ingrese un número de página entre 1 y {TotalPages}",
                "Página inválida",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning
            );
            return;
        }

        await GoToPageAsync(page);
    }

    private async Task GoToPageAsync(int page)
    {
        IsLoading = true;

        try
        {
            var pagination = new PaginationInfo(PageSize, page);
            var result = await _query.GetPagedSessionsAsync(pagination, _filter);

            // All the currency lines for the page are read in one query using the page's session
            // ids. Each row then picks out its own lines in memory.
            var currencies = await _query.GetCurrenciesAsync(result.Data.Select(s => s.Id).ToList());

            Sessions.Clear();
            foreach (var session in result.Data)
            {
                Sessions.Add(new CashSessionHistoryItem(this)
                {
                    Id = session.Id,
                    MainSymbol = Currency,
                    Currencies = [.. currencies.Where(c => c.CashSessionId == session.Id)],
                    OpenedAtLocal = ToLocal(session.OpenedAtUtc),
                    ClosedAtLocal = session.ClosedAtUtc is null ? null : ToLocal(session.ClosedAtUtc.Value),
                    OpeningAmount = session.OpeningAmount,
                    ExpectedAmount = session.ExpectedAmount,
                    CountedAmount = session.CountedAmount,
                    DifferenceAmount = session.DifferenceAmount,
                    IsOpen = session.IsOpen,
                    OpenedByName = NameUnderDate(session.OpenedByUserId),
                    ClosedByName = NameUnderDate(session.ClosedByUserId),
                });
            }

            // HasForeignHistory is computed from Sessions and has no change notification of its
            // own, so it has to be raised by hand once the page is refilled.
            OnPropertyChanged(nameof(HasForeignHistory));

            // The selection is cleared after the rows are rebuilt. This turns the details button
            // back on for every new row and drops any detail left over from the previous page.
            ClearSelection();
            TotalPages = result.TotalPages;
            // When there are no pages, CurrentPage becomes null. The next and previous commands
            // then compare against null, those comparisons are false, and both commands stay
            // disabled.
            CurrentPage = result.TotalPages > 0 ? page : null;
            PageInput = CurrentPage?.ToString();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error al cargar las cajas: {ex.Message}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task LoadSessionDetailsAsync(int sessionId)
    {
        try
        {
            var session = await _query.GetSessionByIdAsync(sessionId);

            if (session is null)
            {
                return;
            }

            var totals = await _query.GetSessionTotalsAsync(sessionId);
            var operations = await _query.GetSessionOperationsAsync(sessionId);
            // Guardadas crudas, no pintadas ya: el filtro de solo-efectivo se aplica al pintar en
            // RebuildSelectedOperations y se alterna sin volver a leer aquí.
            _selectedShiftOperations = operations.Select(row => row.ToOperation()).ToList();
            // The operations are rebuilt before the rest of the detail is filled in.
            // RebuildSelectedOperations reads only _selectedShiftOperations and ShowOnlyCash, so
            // the order of the other properties does not affect it.
            RebuildSelectedOperations();

            SelectedSalesByUser.Clear();
            // The per-cashier breakdown is only queried when names can be shown. Without a
            // directory the panel stays empty and HasSalesByUser is false.
            if (_users is not null)
            {
                var byUser = await _query.GetSalesByUserAsync(sessionId);

                // Con un solo cajero el panel no aporta nada.
                if (byUser.Count >= 2)
                {
                    foreach (var row in byUser.OrderByDescending(row => row.Total))
                    {
                        SelectedSalesByUser.Add(new CashSalesByUserItem
                        {
                            UserName = _users.Describe(row.UserId),
                            SalesCount = row.SalesCount,
                            Total = row.Total,
                        });
                    }
                }
            }
            HasSalesByUser = SelectedSalesByUser.Count > 0;

            SelectedSalesByMethod.Clear();
            foreach (var method in totals.SalesByPaymentMethod)
            {
                // Con divisa, el nombre la lleva: dos cobros de igual monto en distinta divisa no se confunden.
                SelectedSalesByMethod.Add(new CashSalesByMethodItem
                {
                    PaymentMethod = method.CurrencyCode is null
                        ? method.PaymentMethod
                        : $"{method.PaymentMethod} en {method.CurrencyCode}",
                    CurrencyCode = method.CurrencyCode,
                    ForeignTotal = method.ForeignTotal,
                    MainSymbol = Currency,
                    SalesCount = method.SalesCount,
                    Total = method.Total
                });
            }

            // The synthetic total row is only added when at least one method exists. BuildReport
            // recognises it by IsTotal, leaves it out of the method lines, and reads SalesCount
            // from it. With no methods, SalesCount in the report is 0.
            if (totals.SalesByPaymentMethod.Count > 0)
            {
                // No es un método de pago real: se excluye del reporte.
                SelectedSalesByMethod.Add(new CashSalesByMethodItem
                {
                    PaymentMethod = "Total vendido",
                    MainSymbol = Currency,
                    SalesCount = totals.SalesCount,
                    Total = totals.SalesByPaymentMethod.Sum(m => m.Total),
                    IsTotal = true
                });
            }

            // Only payments in the main currency and made with a cash method are counted here.
            // This list feeds only SelectedCustomerPaymentsCount, while the amount comes from
            // input.CustomerPayments.
            var customerPayments = totals.CustomerPaymentsByMethod
                .Where(p => p.CurrencyCode is null && PaymentMethods.IsCash(p.PaymentMethod))
                .ToList();

            var input = CashRegisterService.BuildInput(totals, session.OpeningAmount);

            // This figure holds all refunds, whatever the method, plus the refunds applied to
            // debts. DescribeRefunds adds up the same total for its text, and this field carries
            // it into the report.
            _selectedRefundsTotal = totals.RefundsByMethod.Sum(r => r.Total) + totals.RefundsToDebt;

            SelectedRefundsText = DescribeRefunds(totals);

            // Setting SelectedSessionId to a nonzero value is what enables the export commands. It
            // is set only after the totals have loaded without error, so a failed load leaves the
            // selection cleared.
            SelectedSessionId = session.Id;
            SelectedOpenedAtLocal = ToLocal(session.OpenedAtUtc);
            SelectedClosedAtLocal = session.ClosedAtUtc is null ? null : ToLocal(session.ClosedAtUtc.Value);
            var openedByUser = NameUnderDate(session.OpenedByUserId);
            // The " · " prefix is only for display. BuildReport removes it with TrimStart to get
            // the plain name back.
            SelectedOpenedByText = openedByUser is { Length: > 0 } ? $" · {openedByUser}" : string.Empty;
            var closedByUser = NameUnderDate(session.ClosedByUserId);
            SelectedClosedByText = closedByUser is { Length: > 0 } ? $" · {closedByUser}" : string.Empty;
            SelectedOpeningAmount = session.OpeningAmount;
            SelectedCashSales = input.CashSales;
            SelectedCustomerPayments = input.CustomerPayments;
            SelectedCustomerPaymentsCount = customerPayments.Sum(p => p.PaymentsCount);
            SelectedCashIn = totals.CashIn;
            SelectedCashOut = totals.CashOut;
            SelectedDiscounts = totals.Discounts;
            SelectedCashRounding = totals.CashRounding;
            SelectedCashRefunds = input.CashRefunds;
            SelectedIsOpen = session.IsOpen;
            SelectedOpeningNote = session.OpeningNote;
            SelectedClosingNote = session.ClosingNote;

            // For an open shift, the expected amount is computed from the live input, and the
            // counted amount and difference stay null. A null difference makes the label say
            // "open, not counted" instead of claiming the box balances.
            if (session.IsOpen)
            {
                // Un turno abierto no tiene conteo: el esperado se calcula ahora.
                SelectedExpectedAmount = CashSessionTotals.ResolveExpectedAmount(input);
                SelectedCountedAmount = null;
                SelectedDifferenceAmount = null;
            }
            else
            {
                // A closed shift with no stored expected amount shows 0.
                SelectedExpectedAmount = session.ExpectedAmount ?? 0;
                SelectedCountedAmount = session.CountedAmount;
                SelectedDifferenceAmount = session.DifferenceAmount;
            }

            // For each currency, the main line takes its closed-shift figures from the session
            // row. Foreign lines take theirs from the stored currency row that has the same code,
            // and fall back to the live expected amount when none is stored.
            SelectedCashCurrencies = totals.CurrencyInputs.Select(line =>
            {
                var stored = totals.Currencies.FirstOrDefault(c => c.CurrencyCode == line.CurrencyCode);

                // Para un turno cerrado se usan los valores ya guardados en lugar de recomputarlos.
                bool isMain = line.CurrencyCode is null;

                return new CashCurrencyReport(
                    line.CurrencyCode,
                    line.CurrencyCode ?? Currency,
                    line.Input,
                    session.IsOpen ? line.ExpectedAmount : isMain ? session.ExpectedAmount ?? line.ExpectedAmount : stored?.ExpectedAmount ?? line.ExpectedAmount,
                    session.IsOpen ? null : isMain ? session.CountedAmount : stored?.CountedAmount,
                    session.IsOpen ? null : isMain ? session.DifferenceAmount : stored?.DifferenceAmount,
                    stored?.ClosingExchangeRate,
                    Currency);
            }).ToList();

            // SelectedCashCurrencies is a plain property, so its own notification and the
            // notification for the dependent HasSelectedForeignCash are both raised here.
            OnPropertyChanged(nameof(SelectedCashCurrencies));
            OnPropertyChanged(nameof(HasSelectedForeignCash));

            // Señal visual sobre cuál corte se está mostrando.
            foreach (var item in Sessions)
            {
                // The row being shown has its button turned off, and every other row is turned on
                // again.
                item.DetailsButtonIsEnabled = item.Id != sessionId;
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error al cargar el corte de caja: {ex.Message}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>Cada entrada vuelve a poder abrir su detalle.</summary>
    private void ClearSelection()
    {
        foreach (var session in Sessions)
        {
            session.DetailsButtonIsEnabled = true;
        }

        // Resetting the id to 0 hides the detail and turns off both export commands.
        SelectedSessionId = 0;
        SelectedSalesByMethod.Clear();
        // Both the raw list and the painted list are emptied, so that toggling cash-only
        // afterwards cannot bring back the previous shift's operations.
        _selectedShiftOperations = [];
        SelectedOperations.Clear();
        OnPropertyChanged(nameof(EmptyOperationsMessage));
        OnPropertyChanged(nameof(HasNoOperations));
        SelectedCountedAmount = null;
        SelectedDifferenceAmount = null;
        SelectedOpeningNote = null;
        SelectedClosingNote = null;
        SelectedCashRefunds = 0;
        SelectedRefundsText = string.Empty;
        _selectedRefundsTotal = 0;
    }

    /// <summary>
    /// Texto de las devoluciones del turno por método (y las aplicadas a deudas); vacío si no hubo.
    /// </summary>
    private string DescribeRefunds(CashSessionTotalsData totals)
    {
        var culture = CultureInfo.CurrentCulture;
        var symbol = string.IsNullOrEmpty(Currency) ? "" : Currency + " ";
        var lines = totals.RefundsByMethod
            .Where(r => r.Total > 0)
            .Select(r => r.CurrencyCode is null
                ? $"{r.PaymentMethod.ToLower(culture)} {symbol}{r.Total.ToString("N2", culture)}"
                : $"{r.PaymentMethod.ToLower(culture)} {ForeignMoney.ForeignText(r.CurrencyCode, r.ForeignTotal, culture)}")
            .ToList();

        if (totals.RefundsToDebt > 0)
        {
            lines.Add($"de deudas {symbol}{totals.RefundsToDebt.ToString("N2", culture)}");
        }

        var total = totals.RefundsByMethod.Sum(r => r.Total) + totals.RefundsToDebt;
        // When the summed total is zero or negative, the result is an empty string, which hides
        // the line through HasSelectedRefunds. Rows with a total of 0 or less are dropped from the
        // breakdown, but every row still counts toward the total.
        return total <= 0 ? string.Empty : $"Devoluciones: {symbol}{total.ToString("N2", culture)} ({string.Join(" · ", lines)})";
    }

    /// <summary>
    /// Cálculo de UTC a hora local hecho en C#, no en la consulta.
    /// </summary>
    private static DateTime ToLocal(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    private bool CanGoToNextPage() => !IsLoading && CurrentPage < TotalPages;
    private bool CanGoToPreviousPage() => !IsLoading && CurrentPage > 1;
    private bool CanInteract() => !IsLoading;

    [RelayCommand(CanExecute = nameof(HasSelectedSession))]
    private async Task ExportToPdf()
    {
        // Yielding lets the command return to the dispatcher before the modal save dialog and the
        // export, which both run synchronously, take over the UI thread.
        await Task.Yield();
        Export(isPdf: true);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedSession))]
    private async Task ExportToExcel()
    {
        await Task.Yield();
        Export(isPdf: false);
    }

    private void Export(bool isPdf)
    {
        // The licence is checked again when the export runs, not only through IsProVersion in the
        // view. Without a licence, the root dialog is closed with ProLockedResult so the caller
        // can react to it.
        if (!_licenseStore.IsProVersion)
        {
            DialogHost.Close("RootDialog", ProLockedResult);
            return;
        }

        var label = isPdf ? "PDF" : "Excel";

        try
        {
            // The generation time is taken before the save dialog opens, so the time stamped in
            // the file does not include the time spent choosing a path.
            var generatedAt = DateTime.Now;
            var extension = isPdf ? "pdf" : "xlsx";
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = isPdf ? "Documento PDF (*.pdf)|*.pdf" : "Archivo Excel (*.xlsx)|*.xlsx",
                FileName = $"CorteCaja_{DateTimeDisplayService.Current.FileStampToMinute(SelectedOpenedAtLocal)}.{extension}",
                DefaultExt = extension,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            // The report is built only after a path has been chosen, and it is taken from the
            // detail currently selected.
            var report = BuildReport();

            if (isPdf)
            {
                _pdfExportService.ExportCashSessionReportToPdf(report, saveFileDialog.FileName, generatedAt);
            }
            else
            {
                _excelExportService.ExportCashSessionReportToExcel(report, saveFileDialog.FileName, generatedAt);
            }

            ExportedFile.Open(saveFileDialog.FileName);
            System.Windows.MessageBox.Show(
                $"{label} generado exitosamente en:\n{saveFileDialog.FileName}",
                "Exportación Exitosa",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error al generar el {label}:\n{ex.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private CashSessionReportExportData BuildReport() => new()
    {
        OpenedAtLocal = SelectedOpenedAtLocal,
        ClosedAtLocal = SelectedClosedAtLocal,
        OpeningNote = SelectedOpeningNote,
        ClosingNote = SelectedClosingNote,
        OpeningAmount = SelectedOpeningAmount,
        CurrencyLines = HasSelectedForeignCash ? [.. SelectedCashCurrencies] : [],
        SalesByPaymentMethod = [.. SelectedSalesByMethod.Where(m => !m.IsTotal).Select(m => new CashSessionReportLine
        {
            PaymentMethod = m.PaymentMethod,
            SalesCount = m.SalesCount,
            Total = m.Total,
            CurrencyCode = m.CurrencyCode,
            ForeignTotal = m.ForeignTotal
        })],
        TotalSales = SelectedSalesByMethod.Where(m => !m.IsTotal).Sum(m => m.Total),
        Discounts = SelectedDiscounts,
        CashRounding = SelectedCashRounding,
        RefundsTotal = _selectedRefundsTotal,
        CashRefunds = SelectedCashRefunds,
        SalesCount = SelectedSalesByMethod.FirstOrDefault(m => m.IsTotal)?.SalesCount ?? 0,
        CashSales = SelectedCashSales,
        CustomerPayments = SelectedCustomerPayments,
        CustomerPaymentsCount = SelectedCustomerPaymentsCount,
        CashIn = SelectedCashIn,
        CashOut = SelectedCashOut,
        ExpectedAmount = SelectedExpectedAmount,
        CountedAmount = SelectedCountedAmount,
        DifferenceAmount = SelectedDifferenceAmount,
        ShowsExpected = CanViewExpectedCash,
        ShowsUsers = ShowsUsers,
        OpenedByName = SelectedOpenedByText.TrimStart(' ', '·'),
        ClosedByName = SelectedClosedByText.TrimStart(' ', '·'),
        SalesByUser = [.. SelectedSalesByUser.Select(row => new CashSessionReportUserLine
        {
            UserName = row.UserName,
            SalesCount = row.SalesCount,
            Total = row.Total,
        })],
        Operations = [.. SelectedOperations.Select(operation => new CashSessionReportOperation
        {
            OccurredAtLocal = operation.OccurredAtLocal,
            KindLabel = operation.KindLabel,
            MethodLabel = operation.MethodLabel,
            SignedAmount = operation.SignedAmount,
            CurrencyCode = operation.CurrencyCode,
            // La nota completa, no la recortada de la fila en pantalla.
            Detail = operation.FullDetailIn(CultureInfo.CurrentCulture),
            UserName = operation.UserName,
            AuthorizedText = operation.AuthorizedText,
        })],
        // El filtro de solo-efectivo se lleva al reporte.
        OperationsAreCashOnly = ShowOnlyCash,
        BusinessName = _settingsStore.BusinessName,
        CurrencySymbol = Currency,
    };
}
