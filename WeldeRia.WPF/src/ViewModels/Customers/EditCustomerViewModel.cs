/*
 * Dialog for editing an existing customer, built on CustomerFormViewModel for its fields and its
 * completeness check. ScaffoldViewModel must run before the dialog is shown: it records the id,
 * passes the names returned for that id to UseOtherCustomersNames, and loads the form. Saving
 * calls EditItemFieldsAsync with the customer name, phone, email, address and note property names,
 * then closes RootDialog and refreshes the customer list. Any exception shows an error box and
 * leaves the dialog open.
 */
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System;
using System.Threading.Tasks;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Customers;

namespace WeldeRia.WPF.ViewModels.Customers;

public partial class EditCustomerViewModel : CustomerFormViewModel
{
    private readonly CrudService _crudService;
    private readonly CustomerNameQuery _customerNameQuery;

    private bool _editPressed;

    public int Id { get; private set; }

    public required CustomersViewModel CustomersViewModel { get; set; }

    public EditCustomerViewModel(CrudService crudService, CustomerNameQuery customerNameQuery)
    {
        _crudService = crudService;
        _customerNameQuery = customerNameQuery;
    }

    protected override void OnFormChanged()
    {
        // Every form change re-evaluates the save command, so the button follows IsFormComplete.
        EditCustomerCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanEditCustomer))]
    private async Task EditCustomer()
    {
        try
        {
            // CustomerName is set here, and CopyTo fills the rest of c from the form.
            var c = new Customer { Id = Id, CustomerName = CustomerName };
            CopyTo(c);
            await _crudService.EditItemFieldsAsync<Customer>(Id, c,
                nameof(CustomerName), nameof(Phone), nameof(Email), nameof(Address), nameof(Note));
            // The flag is set only after the write succeeds, so a failed save leaves the command
            // enabled for another attempt.
            _editPressed = true;
            DialogHost.Close("RootDialog");
            await CustomersViewModel.RefreshViewModelAsync();
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show(
                "Ocurrió un error al intentar editar el cliente, intente nuevamente o reinicie el sistema",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private bool CanEditCustomer()
    {
        return !_editPressed && IsFormComplete;
    }

    public async Task ScaffoldViewModel(Customer customer)
    {
        Id = customer.Id;
        UseOtherCustomersNames(await _customerNameQuery.GetNamesAsync(customer.Id));
        LoadFrom(customer);
    }
}    
