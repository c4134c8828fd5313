/*
 * Backs the products screen: it loads categories, then the product list, then two insight cards
 * (best sellers and lowest stock), and shows the list through a filtered, sorted collection view.
 * The private `_products` collection is the single source for both the on-screen view and the
 * PDF/Excel exports. The loading flags (`IsLoadingProducts`, `IsLoadingCards`) and
 * `AreCardsCollapsed` feed getter-only visibility properties, so they must be set around each
 * reload. Commands open dialogs (categories, saved discounts, import, kardex), navigate to product
 * creation or export files. Saved discounts, import, kardex and both exports are gated by the
 * license state, and dialogs that report changes trigger a partial or full reload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Products;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Text;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Products;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.Categories;
using WeldeRia.WPF.ViewModels.SavedDiscounts;
using WeldeRia.WPF.Views.Categories;
using WeldeRia.WPF.Views.Products;
using WeldeRia.WPF.Views.SavedDiscounts;

namespace WeldeRia.WPF.ViewModels.Products
{
    public partial class ProductsViewModel : ObservableObject, IDisposable, IViewModel
    {
        // Observable products list
        private readonly ObservableCollection<ProductItemViewModel> _products = [];

        /// <summary>
        /// Default view over `_products`, set up once in the constructor with a filter and a sort.
        /// Search text and category changes only call `Refresh` on it; they never rebuild it.
        /// </summary>
        [ObservableProperty]
        public partial System.ComponentModel.ICollectionView ProductsCollectionView { get; set; }

        [ObservableProperty]
        public partial Category? SelectedCategory { get; set; }

        /// <summary>
        /// The three dependent visibility properties have no setters, so they are listed here.
        /// Without that, toggling the collapse state would not update the bound UI.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(InlineCardsVisibility), nameof(InlineCardsLoadingVisibility), nameof(CardsToggleButtonVisibility))]
        public partial bool AreCardsCollapsed { get; set; }

        /// <summary>
        /// Derived flags: with `IsLoadingCards` true and cards expanded, only the loading
        /// placeholder shows. Once collapsed, both card areas hide and only the toggle button
        /// shows.
        /// </summary>
        public bool ProductsVisibility => !IsLoadingProducts;
        public bool InlineCardsVisibility => !IsLoadingCards && !AreCardsCollapsed;
        public bool InlineCardsLoadingVisibility => IsLoadingCards && !AreCardsCollapsed;
        public bool CardsToggleButtonVisibility => AreCardsCollapsed;

        [ObservableProperty]
        public partial bool IsProVersion { get; set; }

        [ObservableProperty]
        public partial bool NotEnoughSalesVisibility { get; set; }

        [ObservableProperty]
        public partial bool NotEnoughProductsLowVisibility { get; set; }

        // State Management
        [ObservableProperty]
        public partial string SearchText { get; set; } = string.Empty;

        [ObservableProperty]
        public partial List<Category> Categories { get; set; } = [];

        /// <summary>
        /// Starts true so the list stays hidden until the first `LoadProducts` finishes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProductsVisibility))]
        public partial bool IsLoadingProducts { get; set; } = true;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(InlineCardsVisibility), nameof(InlineCardsLoadingVisibility))]
        public partial bool IsLoadingCards { get; set; } = true;

        // Cards: Best sellers (top 3)
        [ObservableProperty]
        public partial string Top1SellingProductName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top2SellingProductName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top3SellingProductName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial bool BestSellerCardContentVisibility { get; set; } = true;

        // Cards: Low stock (bottom 3 by current quantity)
        [ObservableProperty]
        public partial string Top1LowStockProductName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top1LowStockQuantity { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top2LowStockProductName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top2LowStockQuantity { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top3LowStockProductName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top3LowStockQuantity { get; set; } = string.Empty;
        [ObservableProperty]
        public partial bool LowStockCardContentVisibility { get; set; } = true;

        // Dependencies
        private readonly CrudService _crudService;
        private readonly NavigationStore _navigationStore;
        private readonly PdfExportService _pdfExportService;
        private readonly ExcelExportService _excelExportService;
        private readonly LicenseStore _licenseStore;
        private readonly DialogService _dialogService;
        private readonly ProductInsightsQuery _productInsightsQuery;
        private readonly SettingsStore _settingsStore;

        // Who has permission to see the product cost (and the profit it implies).
        public bool CanViewCost { get; }

        /// <summary>
        /// `CanViewCost` is read from the session once here and never recomputed, so it reflects
        /// the permissions at construction time. It is passed to both exporters.
        /// </summary>
        public ProductsViewModel(
            CrudService crudService,
            NavigationStore navigationStore,
            PdfExportService pdfExportService,
            ExcelExportService excelExportService,
            LicenseStore licenseStore,
            DialogService dialogService,
            ProductInsightsQuery productInsightsQuery,
            SettingsStore settingsStore,
            UserSessionStore session)
        {
            CanViewCost = session.Allows(UserPermissions.ViewCost);

            _crudService = crudService;
            _productInsightsQuery = productInsightsQuery;
            _settingsStore = settingsStore;
            _navigationStore = navigationStore;
            _pdfExportService = pdfExportService;
            _excelExportService = excelExportService;
            // The filter decides visibility from `SearchText` and `SelectedCategory`. The sort
            // puts the highest `Id` first, and the exports reproduce that same order.
            ProductsCollectionView = CollectionViewSource.GetDefaultView(_products);
            ProductsCollectionView.Filter = ProductsFilter;
            ProductsCollectionView.SortDescriptions.Add(new SortDescription(nameof(ProductItemViewModel.Id), ListSortDirection.Descending));
            _licenseStore = licenseStore;
            IsProVersion = _licenseStore.IsProVersion;
            // `Dispose` removes this handler. Until then the license store holds a reference to
            // this instance and keeps `IsProVersion` in sync.
            _licenseStore.LicenseChanged += _licenseStore_LicenseChanged;
            _dialogService = dialogService;
        }

        public async Task RefreshViewModelAsync()
        {
            // Both flags go back to true so a refresh hides the list and the cards until each
            // stage completes.
            IsLoadingProducts = true;
            IsLoadingCards = true;

            // Categories load first so `SelectedCategory` is re-matched to the fresh category
            // objects before products arrive. Products load before the heavier insight queries.
            await LoadCategories();
            // Load the list first so it's usable right away; insights (heavy) afterwards.
            await LoadProducts();
            await LoadCardsData();
        }

        public void Dispose()
        {
            _licenseStore.LicenseChanged -= _licenseStore_LicenseChanged;
        }

        private void _licenseStore_LicenseChanged()
        {
            IsProVersion = _licenseStore.IsProVersion;
        }

        /// <summary>
        /// `Refresh` re-runs `ProductsFilter` over every item, so each keystroke re-filters the
        /// whole list.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            ProductsCollectionView.Refresh();
        }

        partial void OnSelectedCategoryChanged(Category? value)
        {
            ProductsCollectionView.Refresh();
        }

        /// <summary>
        /// An item passes when the text test and the category test both hold. The text matches
        /// case-insensitively as a substring of the name or barcode, or through
        /// `ProductBarcode.AreEqual`. An empty `SearchText` is contained in any string, so it
        /// matches every item. Category is compared by name, and a null selection means all
        /// categories; for example, "abc" with no category matches "ABCola". Any non-product object
        /// is rejected.
        /// </summary>
        private bool ProductsFilter(object obj)
        {
            if (obj is ProductItemViewModel product)
            {
                var matchesText = product.ProductName.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase)
                    || (product.Barcode?.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase) ?? false)
                    || ProductBarcode.AreEqual(product.Barcode, SearchText);
                var matchesCategory = SelectedCategory is null || product.CategoryName == SelectedCategory.CategoryName;

                return matchesText && matchesCategory;
            }
            return false;
        }

        /// <summary>
        /// The list is cleared before the query, so it stays empty while loading.
        /// `ConfigureAwait(false)` can resume off the UI thread, which is why the items are added
        /// through the dispatcher instead of directly.
        /// </summary>
        public async Task LoadProducts()
        {
            _products.Clear();

            var itemViewModels = await QueryProductsMapped().ConfigureAwait(false);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (var itemViewModel in itemViewModels)
                {
                    _products.Add(itemViewModel);
                }
            });

            IsLoadingProducts = false;
        }

        /// <summary>
        /// Runs the product query, then builds the row view models on a thread-pool thread. Each
        /// product gets a view model resolved from the application's service provider, its fields
        /// copied over, and a back-reference to this view model.
        /// </summary>
        private async Task<List<ProductItemViewModel>> QueryProductsMapped()
        {
            var productsQuery = await _crudService.GetItems<Product>();
            var itemViewModels = new List<ProductItemViewModel>();

            await Task.Run(() =>
            {
                foreach (var product in productsQuery)
                {
                    var itemViewModel = App.AppHost!.Services.GetRequiredService<ProductItemViewModel>();
                    itemViewModel.Id = product.Id;
                    itemViewModel.ProductName = product.ProductName;
                    itemViewModel.Barcode = product.Barcode;
                    itemViewModel.UnitPrice = product.UnitPrice;
                    itemViewModel.WholesalePrice = product.WholesalePrice;
                    // Resolved minimum: the named tier's, or the store default one.
                    itemViewModel.WholesaleMinimum = SalePricing.WholesaleMinimumOf(product, _settingsStore.MinQuantityToWholesale);
                    itemViewModel.CostPrice = product.CostPrice;
                    itemViewModel.Stock = product.Stock;
                    itemViewModel.TracksStock = product.TracksStock;
                    itemViewModel.SoldBy = product.SoldBy;
                    itemViewModel.CategoryId = product.CategoryId;
                    // Products without a category get a null name here. Such rows never match a
                    // selected category, and both exports label them "Sin categoría".
                    itemViewModel.CategoryName = product.Category?.CategoryName;
                    itemViewModel.Status = product.Status;
                    itemViewModel.ImagePath = product.ImagePath;
                    itemViewModel.ProductsViewModel = this;
                    itemViewModels.Add(itemViewModel);
                }
            });

            return itemViewModels;
        }

        /// <summary>
        /// The selected `Id` is captured before `Categories` is replaced, then looked up in the new
        /// list. Example: selection `Id` 5 is still present, so the new object with `Id` 5 becomes
        /// selected. If it was removed, the selection becomes null and all categories show.
        /// Assigning `SelectedCategory` triggers a view refresh.
        /// </summary>
        public async Task LoadCategories()
        {
            var items = await _crudService.GetItems<Category>();
            var selectedId = SelectedCategory?.Id;
            Categories = items;
            SelectedCategory = Categories.FirstOrDefault(category => category.Id == selectedId);
        }

        /// <summary>
        /// Waits until the dialog closes on the "RootDialog" host. When `HasChanges` is set, it
        /// reloads categories and products only; the insight cards are left as they were.
        /// </summary>
        [RelayCommand]
        private async Task OpenCategoriesDialogAsync()
        {
            var categoriesDialogViewModel = App.AppHost!.Services.GetRequiredService<CategoriesDialogViewModel>();
            var categoriesDialog = new CategoriesDialog { DataContext = categoriesDialogViewModel };
            await DialogHost.Show(categoriesDialog, dialogIdentifier: "RootDialog");

            // Refresh only when something changed
            if (categoriesDialogViewModel.HasChanges)
            {
                IsLoadingProducts = true;
                await LoadCategories();
                await LoadProducts();
            }
        }

        [RelayCommand]
        private async Task OpenSavedDiscountsDialogAsync()
        {
            // This gate reads the license store directly, whereas the exports and kardex check the
            // `IsProVersion` property that the `LicenseChanged` handler keeps in step.
            if (!_licenseStore.IsProVersion)
            {
                await _dialogService.ShowFunctionProLockedDialog();
                return;
            }

            var viewModel = App.AppHost!.Services.GetRequiredService<SavedDiscountsDialogViewModel>();
            var dialog = new SavedDiscountsDialog { DataContext = viewModel };
            await DialogHost.Show(dialog, dialogIdentifier: "RootDialog");
        }

        [RelayCommand]
        private async Task NavigateToAddProduct()
        {
            // Categories are loaded into the new view model before navigating, so its category
            // choices are filled in when the page appears.
            var viewModel = App.AppHost!.Services.GetRequiredService<AddProductViewModel>();
            await viewModel.LoadCategories();
            _navigationStore.NavigateTo(viewModel);
        }

        /// <summary>
        /// The two insight queries run one after the other. `IsLoadingCards` turns false only after
        /// both have filled their properties.
        /// </summary>
        public async Task LoadCardsData()
        {
            await LoadBestSellerProductsAsync();
            await LoadLowStockProducts();
            IsLoadingCards = false;
        }

        /// <summary>
        /// Asks for at most three best sellers. `SellerAt` fills missing slots with empty strings:
        /// with two results, `Top3SellingProductName` is "". The content and "not enough sales"
        /// flags are exact opposites based on whether the list is empty.
        /// </summary>
        private async Task LoadBestSellerProductsAsync()
        {
            var list = await _productInsightsQuery.GetBestSellersAsync(maximumResults: 3);

            Top1SellingProductName = SellerAt(list, 0);
            Top2SellingProductName = SellerAt(list, 1);
            Top3SellingProductName = SellerAt(list, 2);

            BestSellerCardContentVisibility = list.Count > 0;
            NotEnoughSalesVisibility = list.Count == 0;
        }

        private static string SellerAt(List<ProductSalesCount> items, int index) =>
            index < items.Count ? items[index].ProductName : string.Empty;

        /// <summary>
        /// Same pattern as the best sellers: at most three lowest-stock products, with empty
        /// strings for missing slots. It also produces a formatted quantity text for each slot.
        /// </summary>
        private async Task LoadLowStockProducts()
        {
            var list = await _productInsightsQuery.GetLowestStockAsync(maximumResults: 3);

            Top1LowStockProductName = LowStockAt(list, 0);
            Top1LowStockQuantity = LowStockQuantityAt(list, 0);
            Top2LowStockProductName = LowStockAt(list, 1);
            Top2LowStockQuantity = LowStockQuantityAt(list, 1);
            Top3LowStockProductName = LowStockAt(list, 2);
            Top3LowStockQuantity = LowStockQuantityAt(list, 2);

            LowStockCardContentVisibility = list.Count > 0;
            NotEnoughProductsLowVisibility = list.Count == 0;
        }

        private static string LowStockAt(List<ProductStockLevel> items, int index) =>
            index < items.Count ? items[index].ProductName : string.Empty;

        private static string LowStockQuantityAt(List<ProductStockLevel> items, int index) =>
            index < items.Count ? LowStockQuantity(items[index]) : string.Empty;

        /// <summary>
        /// Products sold in bulk show their stock through `QuantityInput.Render` in the current
        /// culture. All others cast the stock to `int`, dropping any fractional part, and pass it
        /// to `Plural.Count` with the singular and plural unit words.
        /// </summary>
        private static string LowStockQuantity(ProductStockLevel level) =>
            level.SoldBy == SoldBy.Bulk ? QuantityInput.Render(level.Stock, CultureInfo.CurrentCulture) : Plural.Count((int)level.Stock, "unidad", "unidades");

        [RelayCommand]
        private async Task ExportToPdf()
        {
            // Yielding first makes the command's task return to its caller before the license
            // check and dialogs run.
            await Task.Yield();

            if (!IsProVersion)
            {
                await _dialogService.ShowFunctionProLockedDialog();
                return;
            }

            try
            {
                // The empty check and the export use `_products`, which holds every loaded
                // product. The current search or category filter does not narrow the export.
                if (!_products.Any())
                {
                    MessageBox.Show("No hay productos para exportar.", "Exportar a PDF",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The same `now` goes into both the file name stamp and the exporter, so the name
                // and the document agree on the moment.
                var now = DateTime.Now;
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Documento PDF (*.pdf)|*.pdf",
                    FileName = $"Productos_{DateTimeDisplayService.Current.FileStamp(now)}.pdf",
                    DefaultExt = "pdf",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                // `ShowDialog` returns true only when the user confirms a path; cancelling or
                // closing ends the command with no message.
                if (saveFileDialog.ShowDialog() == true)
                {
                    var productData = _products
                        .OrderByDescending(p => p.Id)
                        .Select(p => new ProductExportData
                        {
                            Barcode = p.Barcode,
                            ProductName = p.ProductName,
                            UnitPrice = p.UnitPrice,
                            WholesalePrice = p.WholesalePrice,
                            WholesaleMinimum = p.WholesaleMinimum,
                            CostPrice = p.CostPrice,
                            Stock = p.Stock,
                            TracksStock = p.TracksStock, SoldBy = p.SoldBy,
                            CategoryName = p.CategoryName ?? "Sin categoría",
                            Status = p.Status
                        })
                        .ToList();

                    // The exporter receives the store's currency symbol and the cost permission.
                    _pdfExportService.ExportProductsToPdf(productData, saveFileDialog.FileName, now, _settingsStore.CurrencySymbol, CanViewCost);

                    // The written file is opened before the success message is shown. Any
                    // exception thrown while exporting or opening lands in the catch below as an
                    // error box.
                    ExportedFile.Open(saveFileDialog.FileName);

                    MessageBox.Show($"PDF generado exitosamente en:\n{saveFileDialog.FileName}",
                        "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al generar el PDF:\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Follows the same steps as the PDF export: yield, license gate, empty check, save dialog,
        /// `Id`-descending data, open, confirm. The only difference is that the Excel exporter
        /// receives no currency symbol.
        /// </summary>
        [RelayCommand]
        private async Task ExportToExcel()
        {
            await Task.Yield();
            if (!IsProVersion)
            {
                await _dialogService.ShowFunctionProLockedDialog();
                return;
            }
            try
            {
                if (!_products.Any())
                {
                    MessageBox.Show("No hay productos para exportar.", "Exportar a Excel",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var now = DateTime.Now;
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Archivo Excel (*.xlsx)|*.xlsx",
                    FileName = $"Productos_{DateTimeDisplayService.Current.FileStamp(now)}.xlsx",
                    DefaultExt = "xlsx",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    var productData = _products
                        .OrderByDescending(p => p.Id)
                        .Select(p => new ProductExportData
                        {
                            Barcode = p.Barcode,
                            ProductName = p.ProductName,
                            UnitPrice = p.UnitPrice,
                            WholesalePrice = p.WholesalePrice,
                            WholesaleMinimum = p.WholesaleMinimum,
                            CostPrice = p.CostPrice,
                            Stock = p.Stock,
                            TracksStock = p.TracksStock, SoldBy = p.SoldBy,
                            CategoryName = p.CategoryName ?? "Sin categoría",
                            Status = p.Status
                        })
                        .ToList();

                    _excelExportService.ExportProductsToExcel(productData, saveFileDialog.FileName, now, CanViewCost);

                    ExportedFile.Open(saveFileDialog.FileName);

                    MessageBox.Show($"Excel generado exitosamente en:\n{saveFileDialog.FileName}",
                        "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al generar el Excel:\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task OpenImportDialogAsync()
        {
            if (!_licenseStore.IsProVersion)
            {
                await _dialogService.ShowFunctionProLockedDialog();
                return;
            }

            var viewModel = App.AppHost!.Services.GetRequiredService<ImportProductsDialogViewModel>();
            var dialog = new ImportProductsDialog { DataContext = viewModel };
            await DialogHost.Show(dialog, dialogIdentifier: "RootDialog");

            // A successful import triggers a reload of categories, products and the insight cards,
            // in the same order as a full refresh.
            if (viewModel.HasImported)
            {
                IsLoadingProducts = true;
                await LoadCategories();
                await LoadProducts();
                await LoadCardsData();
            }
        }

        [RelayCommand]
        private async Task OpenProductsKardexDialogAsync()
        {
            // Kardex is gated on the synced `IsProVersion` property and then shown through
            // `ShowTopDialogAsync`.
            if (!IsProVersion)
            {
                await _dialogService.ShowFunctionProLockedDialog();
                return;
            }
            await _dialogService.ShowTopDialogAsync<ProductsKardexDialog, ProductsKardexDialogViewModel>();
        }
    }
}
