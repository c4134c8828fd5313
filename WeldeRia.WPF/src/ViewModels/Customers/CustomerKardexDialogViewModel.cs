/*
 * Shows a paged, filterable list of customer balance movements, with debounced customer
 * autocomplete and PDF/Excel export of the full filtered set. Every reload goes through
 * GoToPageAsync, which reads the shared _filter object. Edits to the date pickers or search box
 * therefore only take effect once ApplyFilters, ConfirmCustomer or clearing the search text writes
 * into _filter and requests page 1. Load populates the first page, and IsLoading starts true so
 * paging and filter commands stay disabled until a load finishes. Overlapping customer searches
 * share one CancellationTokenSource field, so only the newest term fills the suggestions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Common;
using WeldeRia.EntityFramework.Queries.CustomerKardex;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;
using System.Collections.ObjectModel;
using System.Windows;

namespace WeldeRia.WPF.ViewModels.Customers;

public partial class CustomerKardexDialogViewModel : ObservableObject
{
    /// <summary>
    /// Debounce wait before querying customers; a newer keystroke within 275 ms cancels the pending
    /// wait, so only the last term is sent.
    /// </summary>
    private static readonly TimeSpan CustomerSearchDelay = TimeSpan.FromMilliseconds(275);

    private const int PageSize = 10;

    private readonly CustomerKardexPaginationQuery _query;
    private readonly PdfExportService _pdfExportService;
    private readonly ExcelExportService _excelExportService;
    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// Holds the applied filter, separate from the bound SearchText and date properties; paging and
    /// export read this object, not the inputs.
    /// </summary>
    private readonly CustomerKardexMovementFilter _filter = new();

    public ObservableCollection<CustomerKardexRow> Movements { get; } = new();
    public ObservableCollection<Customer> CustomerSuggestions { get; } = new();
    /// <summary>
    /// Set while code assigns SearchText, so OnSearchTextChanged and SearchCustomers ignore that
    /// assignment instead of clearing or re-querying.
    /// </summary>
    private bool _isSettingSearchTextInternally;

    /// <summary>
    /// Each change re-evaluates CanExecute of the listed commands and raises
    /// HasResults/HasNoResults; starting true keeps them disabled until the first load completes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoToNextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToPreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToCustomPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyFiltersCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCustomerCommand))]
    [NotifyPropertyChangedFor(nameof(HasNoResults))]
    [NotifyPropertyChangedFor(nameof(HasResults))]
    private bool isLoading = true;

    /// <summary>
    /// Both are false while loading, so neither the empty state nor the results show mid-load.
    /// </summary>
    public bool HasNoResults => !IsLoading && TotalPages == 0;
    public bool HasResults => !IsLoading && TotalPages > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoResults))]
    [NotifyPropertyChangedFor(nameof(HasResults))]
    private int totalPages;

    /// <summary>
    /// Null when there are no results; a lifted comparison with null is false, so both paging
    /// checks then disable their commands.
    /// </summary>
    [ObservableProperty]
    private int? currentPage;

    [ObservableProperty]
    private string? pageInput;

    [ObservableProperty]
    private bool isSuggestionsOpen;

    [ObservableProperty]
    private string? searchText;

    [ObservableProperty]
    private DateTime? startDate;

    [ObservableProperty]
    private DateTime? endDate;
    private CancellationTokenSource? _customerSearchCancellation;

    public CustomerKardexDialogViewModel(
        CustomerKardexPaginationQuery query,
        PdfExportService pdfExportService,
        ExcelExportService excelExportService,
        SettingsStore settingsStore)
    {
        _query = query;
        _pdfExportService = pdfExportService;
        _excelExportService = excelExportService;
        _settingsStore = settingsStore;
    }

    [RelayCommand]
    private async Task Load()
    {
        await GoToPageAsync(1);
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task ApplyFilters()
    {
        // Applying copies the picker values into the filter, converted to UTC.
        _filter.StartDate = StartDate?.ToUniversalTime();
        // The end date is stretched to its last tick, so picking 5 March gives 5 March
        // 23:59:59.9999999 local and includes the whole day.
        _filter.EndDate = EndDate?.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
        await GoToPageAsync(1);
    }

    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private async Task GoToNextPage()
    {
        // CanGoToNextPage only passes when CurrentPage is non-null, so the forced Value is set
        // here.
        await GoToPageAsync(CurrentPage!.Value + 1);
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private async Task GoToPreviousPage()
    {
        await GoToPageAsync(CurrentPage!.Value - 1);
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task GoToCustomPage()
    {
        // Rejects non-numeric text or anything outside 1..TotalPages; with zero pages every input
        // fails.
        if (!int.TryParse(PageInput, out var targetPage) || targetPage < 1 || targetPage > TotalPages)
        {
            MessageBox.Show(
                $"Número de página no válido. Por favor, ingrese un número de página entre 1 y {TotalPages}",
                "Página inválida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        await GoToPageAsync(targetPage);
    }

    private void CancelCustomerSearch()
    {
        // The field is cleared before Cancel, so the cancelled search's finally block sees it no
        // longer owns the field.
        var cancellation = _customerSearchCancellation;
        _customerSearchCancellation = null;
        cancellation?.Cancel();
    }

    /// <summary>
    /// Concurrent executions let each keystroke start a new search while older ones still wait; the
    /// older ones are cancelled rather than queued.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SearchCustomers()
    {
        if (_isSettingSearchTextInternally)
        {
            return;
        }

        CancelCustomerSearch();

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            CustomerSuggestions.Clear();
            IsSuggestionsOpen = false;
            // Reloads only if a customer filter was applied, so blanking an already-unfiltered box
            // costs no query.
            if (_filter.CustomerId != null)
            {
                _filter.CustomerId = null;
                await GoToPageAsync(1);
            }
            return;
        }

        var cancellation = new CancellationTokenSource();
        _customerSearchCancellation = cancellation;
        // Captured now so the query uses the text from this keystroke even if SearchText changes
        // during the delay.
        var term = SearchText;

        try
        {
            await Task.Delay(CustomerSearchDelay, cancellation.Token);

            var result = await _query.CustomerFilterQuery(term);
            // The query is not given the token, so cancellation is checked after it returns to
            // discard stale results from a superseded term.
            cancellation.Token.ThrowIfCancellationRequested();

            CustomerSuggestions.Clear();
            foreach (var customer in result)
            {
                CustomerSuggestions.Add(customer);
            }

            IsSuggestionsOpen = CustomerSuggestions.Count > 0;
        }
        catch (OperationCanceledException)
        {
            // A newer search or a cleared search text superseded this request.
        }
        finally
        {
            // A newer search may already own the field; clearing it only when it still holds this
            // source keeps the newer one cancellable.
            if (ReferenceEquals(_customerSearchCancellation, cancellation))
            {
                _customerSearchCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task ConfirmCustomer(Customer? selected)
    {
        CloseSuggestions();
        if (selected == null) return;

        // Goes through the guard so showing the chosen name does not start another search.
        SetSearchTextInternally(selected.CustomerName);
        _filter.CustomerId = selected.Id;
        await GoToPageAsync(1);
    }

    /// <summary>
    /// While this runs, IsLoading disables the guarded commands; on failure the previous rows,
    /// TotalPages and CurrentPage stay and an error box is shown.
    /// </summary>
    private async Task GoToPageAsync(int page)
    {
        IsLoading = true;
        try
        {
            var pagination = new PaginationInfo(PageSize, page);
            var result = await _query.GetPagedMovementsAsync(pagination, _filter);

            Movements.Clear();
            foreach (var item in result.Data)
            {
                // Each row gets the currency symbol from settings as it is loaded.
                item.MainSymbol = _settingsStore.CurrencySymbol;
                Movements.Add(item);
            }

            TotalPages = result.TotalPages;
            // With no results CurrentPage becomes null, and PageInput mirrors it so the page box
            // shows the current page or stays empty.
            CurrentPage = result.TotalPages > 0 ? page : null;
            PageInput = CurrentPage?.ToString();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar los movimientos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
        // Internal assignments must not clear suggestions that were just confirmed.
        if (_isSettingSearchTextInternally)
        {
            return;
        }

        // Blank text cancels any pending search and hides suggestions right away; non-blank text
        // is handled by SearchCustomers.
        if (string.IsNullOrWhiteSpace(value))
        {
            CancelCustomerSearch();
            CustomerSuggestions.Clear();
            IsSuggestionsOpen = false;
        }
    }

    private void CloseSuggestions()
    {
        IsSuggestionsOpen = false;
        CustomerSuggestions.Clear();
    }

    [RelayCommand]
    private async Task ExportToPdf()
    {
        // Yields once before starting the export work.
        await Task.Yield();
        await ExportAsync(true);
    }

    [RelayCommand]
    private async Task ExportToExcel()
    {
        await Task.Yield();
        await ExportAsync(false);
    }

    private async Task ExportAsync(bool isPdf)
    {
        var formatLabel = isPdf ? "PDF" : "Excel";

        try
        {
            // Export fetches every row matching the applied filter, not just the visible page.
            var allRows = await _query.GetAllMovementsAsync(_filter);
            foreach (var row in allRows) row.MainSymbol = _settingsStore.CurrencySymbol;

            if (allRows.Count == 0)
            {
                MessageBox.Show("No hay movimientos para exportar.", $"Exportar a {formatLabel}",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var exportedAt = DateTime.Now;
            var extension = isPdf ? "pdf" : "xlsx";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = isPdf ? "Documento PDF (*.pdf)|*.pdf" : "Archivo Excel (*.xlsx)|*.xlsx",
                FileName = $"KardexClientes_{DateTimeDisplayService.Current.FileStamp(exportedAt)}.{extension}",
                DefaultExt = extension,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // Cancelling the save dialog ends the export without a message.
            if (dialog.ShowDialog() != true) return;

            var data = allRows.Select(m => new CustomerKardexExportData
            {
                MovementDateTimeLocal = m.MovementDateTime.ToLocalTime(),
                MovementTypeLabel = MovementTypeLabel(m.MovementType),
                CustomerNameSnapshot = m.CustomerNameSnapshot,
                Detail = m.Detail ?? string.Empty,
                Amount = m.Amount,
                BalanceBefore = m.BalanceBefore,
                BalanceAfter = m.BalanceAfter
            }).ToList();

            var filterDescription = BuildFilterDescription();
            var mainSymbol = _settingsStore.CurrencySymbol;

            if (isPdf)
                _pdfExportService.ExportCustomerKardexToPdf(data, dialog.FileName, exportedAt, filterDescription, mainSymbol);
            else
                _excelExportService.ExportCustomerKardexToExcel(data, dialog.FileName, exportedAt, filterDescription, mainSymbol);

            ExportedFile.Open(dialog.FileName);
            MessageBox.Show($"{formatLabel} generado exitosamente en:\n{dialog.FileName}", "Exportación Exitosa",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al generar el {formatLabel}:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private string BuildFilterDescription()
    {
        // The customer label uses the current SearchText, and only when a customer id is applied;
        // unset date bounds show "Inicio" and "Hoy".
        var customer = _filter.CustomerId.HasValue && !string.IsNullOrWhiteSpace(SearchText) ? SearchText : "Todos";
        var from = _filter.StartDate.HasValue ? DateTimeDisplayService.Current.Date(_filter.StartDate.Value.ToLocalTime()) : "Inicio";
        var to = _filter.EndDate.HasValue ? DateTimeDisplayService.Current.Date(_filter.EndDate.Value.ToLocalTime()) : "Hoy";
        return $"Cliente: {customer}  |  Desde: {from}  |  Hasta: {to}";
    }

    /// <summary>
    /// Enum values not listed fall back to their enum name.
    /// </summary>
    private static string MovementTypeLabel(CustomerBalanceMovementType type) => type switch
    {
        CustomerBalanceMovementType.CreditSale => "CRÉDITO",
        CustomerBalanceMovementType.Payment => "PAGO",
        CustomerBalanceMovementType.InitialBalance => "INICIAL",
        CustomerBalanceMovementType.Return => "DEVOLUCIÓN",
        _ => type.ToString()
    };
}
