/*
 * Backs the customers screen. It loads the customers returned by the CRUD service into an
 * observable collection, shown through a filtered and sorted collection view, and fills two "top
 * three" summary cards from that data. RefreshViewModelAsync runs the loading in order:
 * LoadCustomersAsync fills _customers first, then LoadCards reads that same collection for the
 * balance card and queries separately for buyers. The IsLoadingCustomers and IsLoadingCards flags
 * drive the derived visibility properties. IsProVersion mirrors the license store through an event
 * subscription that Dispose removes, and it gates PDF export, Excel export and the kardex dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Text;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Customers;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.Views.Customers;

namespace WeldeRia.WPF.ViewModels.Customers
{
    public partial class CustomersViewModel : ObservableObject, IViewModel, IDisposable
    {

        private readonly NavigationStore _navigationStore;
        private readonly CrudService _crudService;
        private readonly PdfExportService _pdfExportService;
        private readonly ExcelExportService _excelExportService;
        private readonly LicenseStore _licenseStore;
        private readonly DialogService _dialogService;
        private readonly CustomerInsightsQuery _customerInsightsQuery;
        private readonly SettingsStore _settingsStore;

        /// <summary>
        /// Default view over _customers, which gets its filter and sort in the constructor. Views
        /// bound to it see only customers that pass CustomersFilter, with the highest Id first.
        /// </summary>
        public ICollectionView CustomersCollectionView { get; }

        // Se agrega a la colección cada cliente que se crea en LoadCustomersAsync
        private readonly ObservableCollection<CustomerItemViewModel> _customers = new();

        /// <summary>
        /// Every change re-runs the filter through OnSearchTextChanged. The empty default matches
        /// every name, because Contains with an empty string is true.
        /// </summary>
        [ObservableProperty]
        public partial string SearchText { get; set; } = string.Empty;

        /// <summary>
        /// The six balance strings are set by LoadTopMostBalanceCard. Positions with no customer
        /// behind them are set to empty strings.
        /// </summary>
        [ObservableProperty]
        public partial string Top1CustomerBalanceName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top1CustomerBalanceValue { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top2CustomerBalanceName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top2CustomerBalanceValue { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top3CustomerBalanceName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top3CustomerBalanceValue { get; set; } = string.Empty;

        /// <summary>
        /// Set by LoadTopMostBuyersCard in the same way as the balance card, with empty strings
        /// where the query returned fewer than three buyers.
        /// </summary>
        [ObservableProperty]
        public partial string Top1CustomerBuyerName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top1CustomerBuyerValue { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top2CustomerBuyerName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top2CustomerBuyerValue { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top3CustomerBuyerName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Top3CustomerBuyerValue { get; set; } = string.Empty;

        /// <summary>
        /// Always set together as opposites: content when at least one customer exists, the notice
        /// when there are none.
        /// </summary>
        [ObservableProperty] public partial bool TopCustomersBalanceContentVisibility { get; set; } = true;
        [ObservableProperty] public partial bool NotEnoughCustomersVisibility { get; set; } = false;

        /// <summary>
        /// Starts true, so the list is hidden until LoadCustomersAsync reaches its end and sets it
        /// false.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CustomersVisibility))]
        public partial bool IsLoadingCustomers { get; set; } = true;
        public bool CustomersVisibility => !IsLoadingCustomers;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CardsVisibility))]
        [NotifyPropertyChangedFor(nameof(InlineCardsVisibility))]
        [NotifyPropertyChangedFor(nameof(InlineCardsLoadingVisibility))]
        public partial bool IsLoadingCards { get; set; } = true;
        public bool CardsVisibility => !IsLoadingCards;

        // Toggle manual: cuando está colapsada, la fila de tarjetas se oculta y se
        // muestra el botón para volver a abrirla.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(InlineCardsVisibility))]
        [NotifyPropertyChangedFor(nameof(InlineCardsLoadingVisibility))]
        [NotifyPropertyChangedFor(nameof(CardsToggleButtonVisibility))]
        public partial bool AreCardsCollapsed { get; set; } = false;
        /// <summary>
        /// Worked case: with IsLoadingCards false and AreCardsCollapsed false, the inline cards
        /// show. Setting AreCardsCollapsed to true hides both the cards and their loading state and
        /// shows the toggle button instead.
        /// </summary>
        public bool InlineCardsVisibility => CardsVisibility && !AreCardsCollapsed;
        public bool InlineCardsLoadingVisibility => IsLoadingCards && !AreCardsCollapsed;
        public bool CardsToggleButtonVisibility => AreCardsCollapsed;

        [ObservableProperty]
        public partial bool BuyersContentVisibility { get; set; } = true;
        [ObservableProperty]
        public partial bool NotEnoughBuyersVisibility { get; set; } = false;

        /// <summary>
        /// Copied from the license store at construction and on every LicenseChanged event. Each
        /// export command and the kardex command check it before doing anything else.
        /// </summary>
        [ObservableProperty] public partial bool IsProVersion { get; set; }

        /// <summary>
        /// Set on every LoadCustomersAsync run from the names of the namesake groups found there.
        /// </summary>
        [ObservableProperty] public partial string NamesakesNotice { get; set; }


        public CustomersViewModel(NavigationStore navigationStore, CrudService crudService, PdfExportService pdfExportService,
            ExcelExportService excelExportService, LicenseStore licenseStore, DialogService dialogService,
            CustomerInsightsQuery customerInsightsQuery, SettingsStore settingsStore)
        {
            _navigationStore = navigationStore;
            _crudService = crudService;
            _customerInsightsQuery = customerInsightsQuery;
            _settingsStore = settingsStore;
            _pdfExportService = pdfExportService;
            _excelExportService = excelExportService;

            // Sorts by the Id property of each item, descending, so a customer with Id 12 is
            // listed before one with Id 9.
            CustomersCollectionView = CollectionViewSource.GetDefaultView(_customers);
            CustomersCollectionView.Filter = CustomersFilter;
            CustomersCollectionView.SortDescriptions.Add(new SortDescription(nameof(CustomerItemViewModel.Id), ListSortDirection.Descending));

            _licenseStore = licenseStore;
            IsProVersion = _licenseStore.IsProVersion;
            // The store's event keeps a reference to this view model until Dispose unsubscribes
            // it.
            _licenseStore.LicenseChanged += _licenseStore_LicenseChanged;

            _dialogService = dialogService;
        }

        private void _licenseStore_LicenseChanged()
        {
            IsProVersion = _licenseStore.IsProVersion;
        }
        public void Dispose()
        {
            _licenseStore.LicenseChanged -= _licenseStore_LicenseChanged;
        }

        partial void OnSearchTextChanged(string value)
        {
            // Refresh re-evaluates CustomersFilter for every item in the collection.
            CustomersCollectionView.Refresh();
        }

        private bool CustomersFilter(object obj)
        {
            // Anything in the view that is not a customer item is hidden.
            if (obj is not CustomerItemViewModel customer) return false;

            // Matches the name, or, when the query looks like a phone number,
            // the digit-normalized phone of the customer.
            return customer.CustomerName.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase)
                || (CustomerContact.IsPhoneSearch(SearchText, out var phoneKey)
                    && CustomerContact.PhoneSearchKey(customer.Phone).Contains(phoneKey));
        }

        /// <summary>
        /// Customers must load before the cards, because LoadTopMostBalanceCard reads _customers
        /// rather than querying again.
        /// </summary>
        public async Task RefreshViewModelAsync()
        {
            IsLoadingCustomers = true;
            IsLoadingCards = true;
            await LoadCustomersAsync();
            await LoadCards();
        }

        [RelayCommand]
        private async Task NavigateToAddCustomer()
        {
            // Yields so the command's caller gets control back before the add view model is
            // resolved and scaffolded.
            await Task.Yield();
            var viewModel = App.AppHost!.Services.GetRequiredService<AddCustomerViewModel>();
            // Scaffolding is awaited before NavigateTo, so navigation only happens once it has
            // completed.
            await viewModel.ScaffoldViewModel();
            _navigationStore.NavigateTo(viewModel);
        }

        public async Task LoadCustomersAsync()
        {
            try
            {
                // The collection is emptied before the query is awaited, so the view is empty
                // while the data loads.
                _customers.Clear();
                IsLoadingCustomers = true;

                var customers = await _crudService.GetItems<Customer>();

                var item = customers.Select(c =>
                {
                    // Each row is a separate instance from the DI container, filled from the
                    // entity and given a back-reference to this view model.
                    var item = App.AppHost.Services.GetRequiredService<CustomerItemViewModel>();
                    item.Id = c.Id;
                    item.CustomerName = c.CustomerName;
                    item.Balance = c.Balance;
                    item.Phone = c.Phone;
                    item.Email = c.Email;
                    item.Address = c.Address;
                    item.Note = c.Note;
                    item.CustomersViewModel = this;
                    return item;
                }).ToList();

                // Groups items by CustomerNames.Key and keeps only the groups with more than one
                // member. Example: if three customers produce the same key, they form one group of
                // three, all three get HasNamesake, and only the first one's name is passed to
                // DescribeNamesakes.
                var namesakeNames = item
                    .GroupBy(item => CustomerNames.Key(item.CustomerName))
                    .Where(group => group.Count() > 1)
                    .ToList();

                foreach (var customer in namesakeNames.SelectMany(group => group))
                    customer.HasNamesake = true;

                NamesakesNotice = CustomerNames.DescribeNamesakes(
                    namesakeNames.Select(group => group.First().CustomerName).ToList());

                // Items are added one at a time, and each Add raises a collection change that the
                // view filters and sorts again.
                foreach (var ci in item)
                {
                    _customers.Add(ci);
                }

                IsLoadingCustomers = false;
            }
            catch (Exception)
            {
                // The exception is swallowed here, so RefreshViewModelAsync still goes on to
                // LoadCards afterwards.
                MessageBox.Show("Ocurrió un error inesperado al cargar los clientes, reinicie el sistema.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The balance card is computed synchronously from memory, and the buyers card awaits a
        /// query. IsLoadingCards is set back to false only at the end of LoadTopMostBuyersCard.
        /// </summary>
        public async Task LoadCards()
        {
            IsLoadingCards = true;
            LoadTopMostBalanceCard();
            await LoadTopMostBuyersCard();
        }

        private void LoadTopMostBalanceCard()
        {
            // Highest balance first, with ties broken by name ascending. Example: Luis 50, Ana 80
            // and Beto 80 give Ana, Beto, Luis.
            var topThree = _customers
                .OrderByDescending(c => c.Balance)
                .ThenBy(c => c.CustomerName)
                .Take(3)
                .ToArray();

            // The index guards let fewer than three customers fill only the first slots and leave
            // the rest empty.
            string NameAt(CustomerItemViewModel[] items, int index) =>
                index < items.Length ? items[index].CustomerName : string.Empty;

            string BalanceAt(CustomerItemViewModel[] items, int index) =>
                index < items.Length ? MoneyDisplayService.Text(items[index].Balance, CultureInfo.CurrentCulture) : string.Empty;

            Top1CustomerBalanceName = NameAt(topThree, 0);
            Top1CustomerBalanceValue = BalanceAt(topThree, 0);

            Top2CustomerBalanceName = NameAt(topThree, 1);
            Top2CustomerBalanceValue = BalanceAt(topThree, 1);

            Top3CustomerBalanceName = NameAt(topThree, 2);
            Top3CustomerBalanceValue = BalanceAt(topThree, 2);

            TopCustomersBalanceContentVisibility = topThree.Length > 0;
            NotEnoughCustomersVisibility = topThree.Length == 0;
        }

        private async Task LoadTopMostBuyersCard()
        {
            // Asks for at most three buyers. The guarded helpers below handle a shorter list.
            var buyers = await _customerInsightsQuery.GetTopBuyersAsync(3);

            static string NameAt(List<CustomerPurchaseCount> items, int index) =>
                index < items.Count ? items[index].CustomerName : string.Empty;

            static string ValueAt(List<CustomerPurchaseCount> items, int index) =>
                index < items.Count ? Plural.Count(items[index].Purchases, "compra", "compras") : string.Empty;

            Top1CustomerBuyerName = NameAt(buyers, 0);
            Top1CustomerBuyerValue = ValueAt(buyers, 0);

            Top2CustomerBuyerName = NameAt(buyers, 1);
            Top2CustomerBuyerValue = ValueAt(buyers, 1);

            Top3CustomerBuyerName = NameAt(buyers, 2);
            Top3CustomerBuyerValue = ValueAt(buyers, 2);

            // Same pair as the balance card: content when the query returned buyers, the notice
            // when it returned none.
            BuyersContentVisibility = buyers.Count > 0;
            NotEnoughBuyersVisibility = buyers.Count == 0;

            IsLoadingCards = false;
        }

        [RelayCommand]
        private async Task ExportToPdf()
        {
            await Task.Yield();

            // Non-Pro users see the locked-feature dialog and nothing is exported.
            if (!IsProVersion)
            {
                await _dialogService.ShowFunctionProLockedDialog();
                return;
            }

            try
            {
                // Checks the full _customers collection, not the filtered view, so the current
                // SearchText does not affect whether anything is exported.
                if (!_customers.Any())
                {
                    MessageBox.Show("No hay clientes para exportar.", "Exportar a PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // One timestamp is used for both the file name and the export call, so the two
                // match.
                var exportedAt = DateTime.Now;

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Documento PDF (*.pdf)|*.pdf",
                    FileName = $"Clientes_{DateTimeDisplayService.Current.FileStamp(exportedAt)}.pdf",
                    DefaultExt = "pdf",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                // ShowDialog returns a nullable bool. Cancelling gives false, so nothing is
                // written and no message is shown.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Exports every loaded customer, ordered by Id descending like the on-screen
                    // list but without its filter.
                    var customersData = _customers
                        .OrderByDescending(c => c.Id)
                        .Select(c => new CustomerExportData
                        {
                            CustomerName = c.CustomerName,
                            Phone = c.Phone,
                            Email = c.Email,
                            Address = c.Address,
                            Note = c.Note,
                            Balance = c.Balance
                        })
                        .ToList();

                    // The currency symbol from settings is passed to the PDF export. The Excel
                    // export does not receive it.
                    _pdfExportService.ExportCustomersToPdf(customersData, saveFileDialog.FileName, exportedAt, _settingsStore.CurrencySymbol);

                    // The generated file is opened before the success message is shown.
                    ExportedFile.Open(saveFileDialog.FileName);

                    MessageBox.Show($"PDF generado exitosamente en:\n{saveFileDialog.FileName}", "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures from the export service or from opening the file are reported here with
                // the exception message.
                MessageBox.Show($"Error al generar el PDF:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Follows the same steps as ExportToPdf: Pro check, empty check, save dialog, unfiltered
        /// data ordered by Id, open, then message. It differs only in the file type and in calling
        /// the Excel service without a currency symbol.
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
                if (!_customers.Any())
                {
                    MessageBox.Show("No hay clientes para exportar.", "Exportar a Excel", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var exportedAt = DateTime.Now;

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Archivo Excel (*.xlsx)|*.xlsx",
                    FileName = $"Clientes_{DateTimeDisplayService.Current.FileStamp(exportedAt)}.xlsx",
                    DefaultExt = "xlsx",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    var customersData = _customers
                        .OrderByDescending(c => c.Id)
                        .Select(c => new CustomerExportData
                        {
                            CustomerName = c.CustomerName,
                            Phone = c.Phone,
                            Email = c.Email,
                            Address = c.Address,
                            Note = c.Note,
                            Balance = c.Balance
                        })
                        .ToList();

                    // Receives the same export timestamp that was used in the file name.
                    _excelExportService.ExportCustomersToExcel(customersData, saveFileDialog.FileName, exportedAt);

                    ExportedFile.Open(saveFileDialog.FileName);

                    MessageBox.Show($"Excel generado exitosamente en:\n{saveFileDialog.FileName}", "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al generar el Excel:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Abre el modal de kardex de clientes.
        [RelayCommand]
        private async Task OpenCustomersKardexDialogAsync()
        {
            // There is no Task.Yield here, so the Pro check runs synchronously as soon as the
            // command executes.
            if (!IsProVersion)
            {
                await _dialogService.ShowFunctionProLockedDialog();
                return;
            }

            // The dialog type and its view model type are passed as generic arguments, and the
            // call is awaited.
            await _dialogService.ShowTopDialogAsync<CustomersKardexDialog, CustomerKardexDialogViewModel>();
        }
    }
}
