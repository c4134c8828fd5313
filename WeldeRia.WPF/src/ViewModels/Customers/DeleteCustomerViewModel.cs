/*
 * Confirmation dialog for deleting one customer, shown in the dialog host named RootDialog. Before
 * the dialog is shown, the caller sets the required CustomerIdToDelete and CustomersViewModel and
 * passes the name to ScaffoldViewModel. Confirming first asks CustomerDeletionQuery whether the
 * customer has financial history. If it does, the main message is swapped for the history message
 * and nothing is deleted. Otherwise the customer is deleted, the dialog is closed and the customer
 * list is refreshed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System.Threading.Tasks;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Customers;

namespace WeldeRia.WPF.ViewModels.Customers;

public partial class DeleteCustomerViewModel : ObservableObject
{
    private readonly CrudService _crudService;
    private readonly CustomerDeletionQuery _customerDeletionQuery;

    /// <summary>
    /// This is set only after a successful delete, which makes CanDeleteCustomer return false for
    /// this instance.
    /// </summary>
    private bool _deletePressed;

    public required int CustomerIdToDelete { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string ConfirmationMessage => $"¿Está seguro que desea eliminar al cliente {CustomerName}?";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFinancialHistoryMessageVisibility))]
    private bool mainConfirmationMessageVisibility = true;
    /// <summary>
    /// It is always the opposite of the main flag, so exactly one of the two messages is visible.
    /// </summary>
    public bool HasFinancialHistoryMessageVisibility => !MainConfirmationMessageVisibility;

    public required CustomersViewModel CustomersViewModel { get; set; }

    public DeleteCustomerViewModel(CrudService crudService, CustomerDeletionQuery customerDeletionQuery)
    {
        _crudService = crudService;
        _customerDeletionQuery = customerDeletionQuery;
    }

    [RelayCommand(CanExecute = nameof(CanDeleteCustomer))]
    private async Task DeleteCustomer()
    {
        bool hasFinancialHistory = await _customerDeletionQuery.HasFinancialHistoryAsync(CustomerIdToDelete);
        if (hasFinancialHistory)
        {
            // Only the messages change here, and _deletePressed stays false.
            MainConfirmationMessageVisibility = false;
            return;
        }

        await _crudService.DeleteItem<Customer>(CustomerIdToDelete);

        _deletePressed = true;
        // The dialog closes before the list refresh starts.
        DialogHost.Close("RootDialog");

        await CustomersViewModel.RefreshViewModelAsync();
    }

    private bool CanDeleteCustomer()
    {
        return !_deletePressed;
    }

    public async Task ScaffoldViewModel(int idToDelete, string customerName)
    {
        CustomerIdToDelete = idToDelete;
        CustomerName = customerName;
    }
}    
