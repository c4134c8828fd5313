/*
 * Collects a new customer's name, starting balance and the shared form fields, then saves the
 * customer and returns to the customers list. ScaffoldViewModel should be awaited before the form
 * is used, so that the base form receives the existing customer names. Each form change
 * re-evaluates whether the add command can run. AddCustomer builds the Customer, lets the base
 * copy its fields in, and stores it with an initial balance movement before navigating away.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Customers;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Customers
{
    public partial class AddCustomerViewModel : CustomerFormViewModel
    {
        /// <summary>
        /// Nullable so the field can be cleared. Validation rejects negative values, and a null
        /// balance is saved as 0.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [Range(0, double.MaxValue, ErrorMessage = "El saldo no puede ser negativo")]
        private decimal? balance;

        private readonly NavigationStore _navigationStore;
        private readonly CrudService _crudService;
        private readonly CustomerNameQuery _customerNameQuery;

        public AddCustomerViewModel(NavigationStore navigationStore,
             CrudService crudService,
             CustomerNameQuery customerNameQuery)
        {
            Balance = 0;
            _navigationStore = navigationStore;
            _crudService = crudService;
            _customerNameQuery = customerNameQuery;
        }

        public async Task ScaffoldViewModel()
        {
            var customersNames = await _customerNameQuery.GetNamesAsync();
            UseOtherCustomersNames(customersNames);
        }

        protected override void OnFormChanged()
        {
            // Without this the add button keeps its old enabled state, because CanAddCustomer
            // reads IsFormComplete only when notified.
            AddCustomerCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand]
        private async Task NavigateToCustomers()
        {
            await Task.Yield();

            var customersViewModel = App.AppHost.Services.GetRequiredService<CustomersViewModel>();
            _navigationStore.NavigateTo(customersViewModel);
        }

        [RelayCommand(CanExecute = nameof(CanAddCustomer))]
        private async Task AddCustomer()
        {
            await Task.Yield();

            Customer newCustomer = new()
            {
                CustomerName = CustomerName,
                Balance = Balance.GetValueOrDefault()
            };
            CopyTo(newCustomer);

            await _crudService.AddCustomerAndCreateInitialBalanceMovementAsync(newCustomer);

            await NavigateToCustomers();
        }

        private bool CanAddCustomer() => IsFormComplete;

    }
}
