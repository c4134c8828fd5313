/*
 * Pages through product inventory movements, filters them by product and date range, and exports
 * the filtered set to PDF or Excel. The filters live in one shared MovementFilter object. The date
 * setters and the product suggestion command change it, and every filtered page query and the
 * export read it. IsLoadingMovements starts true and disables the guarded commands, so
 * FirstLoadMovements must finish before search, filtering or navigation become available. Each
 * page load clears Movements, fetches one page of PageSize items, resets TotalPages and
 * CurrentPage, and the CurrentPage change handler copies the page number into PageInput.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.ProductKardex;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Products;

public partial class ProductsKardexDialogViewModel : ObservableValidator
{
    /// <summary>
    /// Number of movements requested per page in every paged query.
    /// </summary>
    private const int PageSize = 10;
    /// <summary>
    /// True only while SetSearchTextWithoutQuery is assigning the search text; SearchProduct
    /// returns immediately while it is set.
    /// </summary>
    private bool cancelSearchQueryFlag = false;

    /// <summary>
    /// Changing the page count refreshes both result flags and re-evaluates whether previous and
    /// next navigation are allowed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoResults))]
    [NotifyPropertyChangedFor(nameof(HasResults))]
    [NotifyCanExecuteChangedFor(nameof(NavigatePreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(NavigateNextPageCommand))]
    private int totalPages;

    /// <summary>
    /// Null means no page is shown, either before the first load or when the query returned zero
    /// pages; both navigation checks then return false.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NavigatePreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(NavigateNextPageCommand))]
    private int? currentPage;

    [ObservableProperty]
    private DateTime? startDateFilter;
    /// <summary>
    /// The filter gets the UTC form of the chosen moment, while the property keeps the value as
    /// entered.
    /// </summary>
    partial void OnStartDateFilterChanged(DateTime? value)
    {
        movementFilter.StartDate = value?.ToUniversalTime();
    }

    /// <summary>
    /// Holds the end-of-day form of the chosen date, not the raw value, so the getter returns the
    /// normalized moment.
    /// </summary>
    private DateTime? endDateFilter;
    public DateTime? EndDateFilter
    {
        get => endDateFilter;
        set
        {
            // Clearing the date clears the filter bound, but only when the stored value actually
            // changed.
            if (value is null)
            {
                if (SetProperty(ref endDateFilter, value))
                    movementFilter.EndDate = null;
                return;
            }

            // Any time on a given day becomes the last tick of that day, so a range ending on that
            // day includes all of its movements.
            var endOfDay = value.Value.Date.AddDays(1).AddTicks(-1);
            // SetProperty returns false for an equal value, so choosing the same day again leaves
            // the filter untouched.
            if (SetProperty(ref endDateFilter, endOfDay))
                movementFilter.EndDate = endOfDay.ToUniversalTime();
        }
    }

    [ObservableProperty] private string searchProductText = string.Empty;
    [ObservableProperty] private string pageInput = string.Empty;

    /// <summary>
    /// Starts true so every guarded command stays disabled until the first load completes; each
    /// change re-evaluates all of those commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoResults))]
    [NotifyPropertyChangedFor(nameof(HasResults))]
    [NotifyCanExecuteChangedFor(nameof(SearchProductCommand))]
    [NotifyCanExecuteChangedFor(nameof(QueryFiltersCommand))]
    [NotifyCanExecuteChangedFor(nameof(NavigateNextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NavigatePreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(NavigateCustomPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmSelectedProductSuggestionCommand))]
    private bool isLoadingMovements = true;

    [ObservableProperty] private bool isProductsSuggestionsOpen;
    /// <summary>
    /// Both result flags are false while loading, so neither the empty state nor the results state
    /// shows mid-query.
    /// </summary>
    public bool HasNoResults => !IsLoadingMovements && TotalPages == 0;
    public bool HasResults => !IsLoadingMovements && TotalPages > 0;
    /// <summary>
    /// The collections are cleared and refilled in place rather than replaced.
    /// </summary>
    public ObservableCollection<ProductInventoryMovement> Movements { get; private set; } = [];
    public ObservableCollection<Product> ProductsSuggestions { get; private set; } = [];

    /// <summary>
    /// Mutable filter shared by the date setters, product selection, paged queries, export and the
    /// export's filter description.
    /// </summary>
    private MovementFilter movementFilter = new();
    private readonly ProductKardexPaginationQuery _movementsQueryService;
    private readonly PdfExportService _pdfExportService;
    private readonly ExcelExportService _excelExportService;

    public ProductsKardexDialogViewModel(
        ProductKardexPaginationQuery movementsQueryService,
        PdfExportService pdfExportService,
        ExcelExportService excelExportService)
    {
        _movementsQueryService = movementsQueryService;
        _pdfExportService = pdfExportService;
        _excelExportService = excelExportService;
    }

    #region COMMANDS

    /// <summary>
    /// Loads page 1 with a null filter, so any filters already set are not applied here. It clears
    /// the loading flag afterwards, since the flag starts true.
    /// </summary>
    [RelayCommand]
    private async Task FirstLoadMovements()
    {
        Movements.Clear();
        var pagination = new EntityFramework.Common.PaginationInfo(PageSize, pageNumber: 1);
        var pagedMovements = await _movementsQueryService.GetPagedMovementsAsync(pagination, null);
        TotalPages = pagedMovements.TotalPages;
        // An empty result leaves CurrentPage null, which disables both navigation directions.
        CurrentPage = TotalPages != 0 ? 1 : null;
        foreach (var movement in pagedMovements.Data)
            Movements.Add(movement);
        IsLoadingMovements = false;
    }

    #region NAVIGATE_COMMANDS

    [RelayCommand(CanExecute = nameof(CanNavigateNextPage))]
    private async Task NavigateNextPage()
    {
        if (CurrentPage is null) return;

        // Raising the loading flag before the await disables the other guarded commands, so a
        // second load cannot start mid-query.
        IsLoadingMovements = true;
        Movements.Clear();

        var nextPage = CurrentPage.Value + 1;
        var pagination = new EntityFramework.Common.PaginationInfo(PageSize, pageNumber: nextPage);
        var pagedMovements = await _movementsQueryService.GetPagedMovementsAsync(pagination, movementFilter);
        TotalPages = pagedMovements.TotalPages;
        // TotalPages is refreshed from the response, because the count can change between
        // requests.
        CurrentPage = TotalPages != 0 ? nextPage : null;
        foreach (var movement in pagedMovements.Data)
            Movements.Add(movement);
        IsLoadingMovements = false;
    }

    /// <summary>
    /// With TotalPages 3, CurrentPage 2 allows moving forward, while CurrentPage 3 does not.
    /// </summary>
    private bool CanNavigateNextPage()
    {
        if (IsLoadingMovements) return false;
        if (TotalPages <= 0) return false;
        if (CurrentPage is null) return false;
        if (CurrentPage >= TotalPages) return false;
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanNavigatePrevious))]
    private async Task NavigatePrevious()
    {
        if (CurrentPage is null) return;

        IsLoadingMovements = true;
        Movements.Clear();

        var previousPage = CurrentPage.Value - 1;
        var pagination = new EntityFramework.Common.PaginationInfo(PageSize, pageNumber: previousPage);
        var pagedMovements = await _movementsQueryService.GetPagedMovementsAsync(pagination, movementFilter);
        TotalPages = pagedMovements.TotalPages;
        CurrentPage = TotalPages != 0 ? previousPage : null;
        foreach (var movement in pagedMovements.Data)
            Movements.Add(movement);
        IsLoadingMovements = false;
    }

    /// <summary>
    /// Page 1 is the lower bound, so CurrentPage 1 disables this command and CurrentPage 2 enables
    /// it.
    /// </summary>
    private bool CanNavigatePrevious()
    {
        if (IsLoadingMovements) return false;
        if (TotalPages <= 0) return false;
        if (CurrentPage is null) return false;
        if (CurrentPage <= 1) return false;
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanNavigateCustomPage))]
    private async Task NavigateCustomPage()
    {
        // The page number is checked when the command runs rather than in CanExecute, so an
        // invalid entry produces a warning instead of a disabled button.
        if (!ValidatePageInput(out var pageNumber))
        {
            MessageBox.Show($"Número de página no válido. Por favor, ingrese un número de página entre 1 y {TotalPages}",
                "Página invalida", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsLoadingMovements = true;
        Movements.Clear();

        var pagination = new EntityFramework.Common.PaginationInfo(PageSize, pageNumber);
        var pagedMovements = await _movementsQueryService.GetPagedMovementsAsync(pagination, movementFilter);
        TotalPages = pagedMovements.TotalPages;
        CurrentPage = TotalPages != 0 ? pageNumber : null;
        foreach (var movement in pagedMovements.Data)
            Movements.Add(movement);
        IsLoadingMovements = false;
    }

    /// <summary>
    /// With TotalPages 5, "3" passes, while "7", "0" and "abc" fail. When there are no pages, every
    /// input fails.
    /// </summary>
    private bool ValidatePageInput(out int pageNumber)
    {
        if (!TryParsePageInput(out pageNumber)) return false;
        return TotalPages > 0 && pageNumber >= 1 && pageNumber <= TotalPages;
    }
    private bool TryParsePageInput(out int pageNumber)
    {
        // Blank input is rejected up front with pageNumber set to 0.
        if (string.IsNullOrWhiteSpace(this.PageInput)) { pageNumber = 0; return false; }
        return int.TryParse(PageInput, out pageNumber);
    }
    private bool CanNavigateCustomPage()
    {
        if (IsLoadingMovements) return false;
        return true;
    }
    #endregion

    /// <summary>
    /// Lets the search box show a product name without triggering a suggestion lookup. The flag is
    /// reset right after the assignment.
    /// </summary>
    private void SetSearchTextWithoutQuery(string newValue)
    {
        cancelSearchQueryFlag = true;
        SearchProductText = newValue;
        cancelSearchQueryFlag = false;
    }

    private bool CanSearchProduct()
    {
        if (IsLoadingMovements) return false;
        return true;
    }

    /// <summary>
    /// An empty text clears the product filter and reloads. Text that is one character or shorter
    /// once trimmed closes the suggestions. Anything longer queries matching products.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearchProduct))]
    private async Task SearchProduct()
    {
        if (cancelSearchQueryFlag) return;

        // Only an empty string clears the filter. Whitespace-only text trims to length 0 and falls
        // into the short-text branch, which leaves the product filter as it is.
        if (string.IsNullOrEmpty(SearchProductText))
        {
            movementFilter.ProductId = null;
            await QueryFiltersAsync();
            return;
        }

        var normalized = SearchProductText.Trim();
        if (normalized.Length < 2)
        {
            ProductsSuggestions.Clear();
            IsProductsSuggestionsOpen = false;
            return;
        }

        // Suggestions are replaced only after the query returns; an empty result closes the popup
        // instead of opening an empty one.
        var items = await _movementsQueryService.ProductFilterQuery(normalized);
        ProductsSuggestions.Clear();
        if (items.Count == 0)
        {
            IsProductsSuggestionsOpen = false;
            return;
        }
        foreach (var itemSuggestion in items)
            ProductsSuggestions.Add(itemSuggestion);
        IsProductsSuggestionsOpen = true;
    }

    private bool CanConfirmSelectedProductSuggestion()
    {
        if (IsLoadingMovements) return false;
        return true;
    }

    /// <summary>
    /// A null selection does nothing. Otherwise this sets the product filter, shows the product
    /// name without a new lookup, closes the suggestions and reloads from page 1.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmSelectedProductSuggestion))]
    private async Task ConfirmSelectedProductSuggestionAsync(Product? selectedProduct)
    {
        if (selectedProduct is null) return;
        movementFilter.ProductId = selectedProduct.Id;
        SetSearchTextWithoutQuery(selectedProduct.ProductName);
        IsProductsSuggestionsOpen = false;
        ProductsSuggestions.Clear();
        await QueryFiltersAsync();
    }

    private bool CanQueryFilters()
    {
        if (IsLoadingMovements) return false;
        return true;
    }

    /// <summary>
    /// Reloads page 1 with the current filter. The finally block clears the loading flag even if
    /// the query throws, so the commands are re-enabled while the exception still propagates.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanQueryFilters))]
    private async Task QueryFiltersAsync()
    {
        IsLoadingMovements = true;
        try
        {
            Movements.Clear();
            var pagination = new EntityFramework.Common.PaginationInfo(PageSize, pageNumber: 1);
            var pagedMovements = await _movementsQueryService.GetPagedMovementsAsync(pagination, movementFilter);
            TotalPages = pagedMovements.TotalPages;
            CurrentPage = TotalPages != 0 ? 1 : null;
            foreach (var movement in pagedMovements.Data)
                Movements.Add(movement);
        }
        finally
        {
            IsLoadingMovements = false;
        }
    }

    [RelayCommand]
    private async Task ExportToPdf()
    {
        // Lets the command return to its caller before the export work begins.
        await Task.Yield();
        await ExportAsync(isPdf: true);
    }

    [RelayCommand]
    private async Task ExportToExcel()
    {
        await Task.Yield();
        await ExportAsync(isPdf: false);
    }

    /// <summary>
    /// Exports the movements that match the current filters, ALL pages, not just the visible one.
    /// </summary>
    private async Task ExportAsync(bool isPdf)
    {
        var formatLabel = isPdf ? "PDF" : "Excel";
        try
        {
            // Fetches every movement matching the current filter, independent of the page on
            // screen.
            var movements = await _movementsQueryService.GetAllMovementsAsync(movementFilter);
            if (movements.Count == 0)
            {
                MessageBox.Show("No hay movimientos para exportar.", $"Exportar a {formatLabel}",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The same moment is used for both the file name stamp and the timestamp passed to the
            // exporter.
            var now = DateTime.Now;
            var extension = isPdf ? "pdf" : "xlsx";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = isPdf ? "Documento PDF (*.pdf)|*.pdf" : "Archivo Excel (*.xlsx)|*.xlsx",
                FileName = $"KardexProductos_{DateTimeDisplayService.Current.FileStamp(now)}.{extension}",
                DefaultExt = extension,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            // Cancelling the save dialog ends the export silently.
            if (dialog.ShowDialog() != true) return;

            var data = movements.Select(m => new ProductKardexExportData
            {
                MovementDateTimeLocal = m.MovementDateTime.ToLocalTime(),
                MovementTypeLabel = MovementTypeLabel(m.MovementType),
                ProductNameSnapshot = m.ProductNameSnapshot,
                Quantity = m.Quantity,
                StockSnapshot = m.StockSnapshot,
                StockAfterMovement = m.StockAfterMovement,
                Reason = m.ReasonForDisplay,
            }).ToList();

            var filterDescription = BuildFilterDescription();
            if (isPdf)
                _pdfExportService.ExportProductKardexToPdf(data, dialog.FileName, now, filterDescription);
            else
                _excelExportService.ExportProductKardexToExcel(data, dialog.FileName, now, filterDescription);

            // Failures from the exporter or from opening the file land in the catch block and are
            // shown as an error message.
            ExportedFile.Open(dialog.FileName);
            MessageBox.Show($"{formatLabel} generado exitosamente en:\n{dialog.FileName}", "Exportación Exitosa",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al generar el {formatLabel}:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>A short sentence describing the active filters, printed on the export.</summary>
    private string BuildFilterDescription()
    {
        var product = movementFilter.ProductId.HasValue && !string.IsNullOrWhiteSpace(SearchProductText)
            ? SearchProductText
            : "Todos";
        var start = StartDateFilter.HasValue ? DateTimeDisplayService.Current.Date(StartDateFilter.Value) : "Inicio";
        // A missing end date prints as "Hoy" and a missing start date as "Inicio".
        var end = EndDateFilter.HasValue ? DateTimeDisplayService.Current.Date(EndDateFilter.Value) : "Hoy";
        return $"Producto: {product}  |  Desde: {start}  |  Hasta: {end}";
    }

    /// <summary>
    /// Unlisted movement types fall back to their enum name.
    /// </summary>
    private static string MovementTypeLabel(InventoryMovementType type) => type switch
    {
        InventoryMovementType.InitialStock => "INICIAL",
        InventoryMovementType.StockIncrease => "ENTRADA",
        InventoryMovementType.StockDecrease => "SALIDA",
        _ => type.ToString(),
    };
    #endregion

    #region AUXILIARY_METHODS
    /// <summary>
    /// Keeps the page box in step with the shown page. A null page empties it.
    /// </summary>
    partial void OnCurrentPageChanged(int? value)
    {
        PageInput = value?.ToString() ?? string.Empty;
    }
    #endregion
}
