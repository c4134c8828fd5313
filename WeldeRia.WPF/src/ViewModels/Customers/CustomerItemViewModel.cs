/*
 * One customer row in the customer list. Its commands open the edit, delete and apply-payment
 * dialogs on the "RootDialog" host. Each dialog's view model comes from the application's service
 * container and receives this row's values and the list's CustomersViewModel. A confirmed payment
 * is stored in one transaction on a worker thread and may open the cash drawer. The list is then
 * reloaded, so new balances show through fresh rows rather than changes to this one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Customers;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Printing;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.Views.Customers;

namespace WeldeRia.WPF.ViewModels.Customers;

public partial class CustomerItemViewModel : ObservableObject
{
    /// <summary>
    /// Each save creates its own short-lived context from this factory, so the context lives
    /// entirely inside the Task.Run body in ApplyPayment.
    /// </summary>
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    /// <summary>
    /// The dialogs receive this reference so they can reload the list, and ApplyPayment uses it to
    /// refresh after a payment.
    /// </summary>
    public required CustomersViewModel CustomersViewModel { get; set; }

    public CustomerItemViewModel(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public required int Id { get; set; }
    public required string CustomerName { get; set; }
    public required decimal Balance { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Puts a multi-line note on one line for display: "a\nb" becomes "a b", and a null note stays
    /// null.
    /// </summary>
    public string? NoteOnOneLine => Note?.ReplaceLineEndings(" ");

    /// Hay otros clientes con el mismo nombre.
    public bool HasNamesake { get; set; }

    [RelayCommand]
    private async Task NavigateToEditCustomer()
    {
        EditCustomerView dialogView = new();
        EditCustomerViewModel viewModel = App.AppHost!.Services.GetRequiredService<EditCustomerViewModel>();

        // Pasamos el POCO vigente: así la validación deja guardar el nombre sin cambiarlo.
        await viewModel.ScaffoldViewModel(new()
        {
            Id = Id,
            CustomerName = CustomerName,
            Phone = Phone,
            Email = Email,
            Address = Address,
            Note = Note
        });
        // The list is handed over after ScaffoldViewModel has run and before the dialog opens.
        viewModel.CustomersViewModel = CustomersViewModel;
        dialogView.DataContext = viewModel;

        // The command waits here until the dialog closes and ignores the value it returns.
        await DialogHost.Show(dialogView, "RootDialog");
    }

    [RelayCommand]
    private async Task NavigateToConfirmDeleteCustomer()
    {
        DeleteCustomerView dialogView = new();
        DeleteCustomerViewModel viewModel = App.AppHost!.Services.GetRequiredService<DeleteCustomerViewModel>();

        await viewModel.ScaffoldViewModel(Id, CustomerName);
        viewModel.CustomersViewModel = CustomersViewModel;
        dialogView.DataContext = viewModel;

        await DialogHost.Show(dialogView, "RootDialog");
    }

    [RelayCommand]
    private async Task OpenApplyPaymentDialog()
    {
        ApplyPaymentDialog dialogView = new();
        ApplyPaymentDialogViewModel dialogViewModel = App.AppHost!.Services.GetRequiredService<ApplyPaymentDialogViewModel>();

        dialogViewModel.Id = Id;
        dialogViewModel.CustomerName = CustomerName;
        dialogViewModel.CurrentBalance = Balance;

        // Set after the values, since CustomerName raises no change.
        dialogView.DataContext = dialogViewModel;

        // Only an ApplyPaymentResult stores a payment; any other close value, such as a cancel,
        // ends the command with nothing saved.
        var result = await DialogHost.Show(dialogView, "RootDialog");

        if (result is ApplyPaymentResult positivePaymentResult)
        {
            await ApplyPayment(positivePaymentResult);
        }
    }

    private async Task ApplyPayment(ApplyPaymentResult payment)
    {
        UserSessionStore session = App.AppHost!.Services.GetRequiredService<UserSessionStore>();
        AuthorizationService authorizationService = App.AppHost!.Services.GetRequiredService<AuthorizationService>();
        // Both ids are read on the calling thread before Task.Run. Either may be null when no user
        // is acting or no one authorized the section.
        int? userId = session.ActingUserId;
        int? authorizedById = authorizationService.SectionAuthorizedBy?.Id;

        // Con el mismo redondeo de cada cobro en efectivo — y con cada divisa que se le entregue, en la suya.
        CashRounding? rounding = App.AppHost!.Services.GetRequiredService<SettingsStore>().CashRounding;

        // El pago del cliente y su cambio se guardan en una sola transacción.
        await Task.Run(() =>
        {
            using ZenravanDbContext context = _contextFactory.CreateDbContext();
            // If AddPayment or SaveChanges throws, Commit is never reached. Disposing the open
            // transaction then rolls back the payment together with its change.
            using var transaction = context.Database.BeginTransaction();
            CustomerDebts.AddPayment(context, Id, payment.Amount, payment.PaymentMethod, DateTime.UtcNow, userId, authorizedById,
                payment.CurrencyCode, payment.ExchangeRate, payment.ForeignAmount,
                payment.ForeignChange, payment.MainChange, payment.ChangeCurrencyCode, payment.ChangeExchangeRate, payment.CashRounding,
                rounding);
            // The changes are written inside the transaction, so they only become permanent after
            // the Commit on the next line.
            context.SaveChanges();
            transaction.Commit();
        });

        // El cajón se abre según el método y el monto entregado (el de la divisa, si la hubo).
        if (Domain.Cash.CashDrawer.OpensFor(payment.PaymentMethod, payment.ForeignAmount ?? payment.Amount))
        {
            await App.AppHost!.Services.GetRequiredService<CashDrawerService>().OpenAfterAsync("El abono se guardó.");
        }

        // The balance shown in this row is not updated in place. Reloading the list picks up the
        // new balance from the database.
        await CustomersViewModel!.RefreshViewModelAsync();
    }
}
