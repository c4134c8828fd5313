/*
 * Backs one product row in the product list. It holds the product's fields for display and opens
 * the edit, delete, add-stock and reduce-stock dialogs on the "RootDialog" host, resolving each
 * dialog's view model from the application's service provider. Edit and delete ask the owning
 * ProductsViewModel to reload only when their dialog returns true. Stock dialogs return a quantity
 * and a reason, which AddStock or ReduceStock write in their own database context and transaction.
 * ProductsViewModel must be assigned before any command completes, because every reload
 * dereferences it with the null-forgiving operator.
 */
namespace WeldeRia.WPF.ViewModels.Products;

using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Domain.Sales;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.Views.Products;

public partial class ProductItemViewModel
{
    private readonly NavigationStore _navigationStore;
    /// <summary>
    /// Each stock adjustment gets a fresh context from this factory, and the context is disposed
    /// when the adjustment method ends.
    /// </summary>
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public int Id { get; set; }
    public required string ProductName { get; set; }
    public string? Barcode { get; set; }
    public decimal UnitPrice { get; set; }
    // 0 = no wholesale price, the minimum is then meaningless.
    public decimal WholesalePrice { get; set; }
    /// <summary>
    /// Null means no minimum quantity was set, and WholesaleText then shows the wholesale price
    /// alone.
    /// </summary>
    public decimal? WholesaleMinimum { get; set; }

    /// <summary>
    /// With a minimum of 12, the text is the formatted price, then " · desde ", then 12 as
    /// QuantityInput renders it in the current culture.
    /// </summary>
    public string WholesaleText => WholesaleMinimum is { } minimum
        ? $"{MoneyDisplayService.Text(WholesalePrice, CultureInfo.CurrentCulture)} · desde {QuantityInput.Render(minimum, CultureInfo.CurrentCulture)}"
        : MoneyDisplayService.Text(WholesalePrice, CultureInfo.CurrentCulture);

    public decimal CostPrice { get; set; }
    public decimal Stock { get; set; }
    public bool TracksStock { get; set; } = true;
    /// <summary>
    /// When stock is not tracked, a dash is shown instead of the stored figure.
    /// </summary>
    public string StockText => TracksStock ? QuantityInput.Render(Stock, CultureInfo.CurrentCulture) : "—";
    /// <summary>
    /// A negative figure is flagged only for tracked products, since untracked stock is never
    /// displayed.
    /// </summary>
    public bool IsStockNegative => TracksStock && Stock < 0;
    public SoldBy SoldBy { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public bool Status { get; set; }
    public string? ImagePath { get; set; }
    /// <summary>
    /// The owning list view model, assigned from outside; the dialogs use it to reload the list
    /// after changes.
    /// </summary>
    public ProductsViewModel? ProductsViewModel { get; set; }

    public ProductItemViewModel(NavigationStore navigationStore, IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _navigationStore = navigationStore;
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    private async Task NavigateToEditProduct()
    {
        var view = new EditProductView();
        // A new edit view model is resolved for every click and filled from this row's current
        // values, not reloaded from the database.
        var viewModel = App.AppHost!.Services.GetRequiredService<EditProductViewModel>();

        viewModel.Id = Id;
        viewModel.ProductName = ProductName;
        viewModel.Barcode = Barcode;
        viewModel.UnitPrice = UnitPrice;
        viewModel.WholesalePrice = WholesalePrice;
        viewModel.WholesaleMinQuantity = WholesaleMinimum;
        viewModel.CostPrice = CostPrice;
        viewModel.CategoryId = CategoryId;
        viewModel.Status = Status;
        viewModel.Stock = Stock;
        viewModel.SoldBy = SoldBy;
        // Both properties get the same value, so the edit form opens with the two equal.
        viewModel.TracksStockOnOpen = TracksStock;
        viewModel.TracksStock = TracksStock;
        viewModel.OriginalImagePath = ImagePath;

        view.DataContext = viewModel;

        // The await resumes only when the dialog closes, and EditProductDialogOpened runs once it
        // has opened.
        var result = await DialogHost.Show(view, "RootDialog", EditProductDialogOpened);

        // Only a boxed true reloads the list; a cancel, null or any other result leaves it as it
        // is.
        if (result is bool saveChanges && saveChanges)
        {
            await ProductsViewModel!.RefreshViewModelAsync();
        }
    }

    /// <summary>
    /// The view model is recovered from the session content instead of being passed in. Categories
    /// load first, then the existing image preview, and only then is IsLoading cleared.
    /// </summary>
    private async void EditProductDialogOpened(object sender, DialogOpenedEventArgs eventArgs)
    {
        var view = (EditProductView)eventArgs.Session.Content;
        var viewModel = (EditProductViewModel)view.DataContext;

        await viewModel.LoadCategories();

        // Mostramos la imagen existente solo después de terminar la carga inicial,
        // sin ningún estado temporal "sin imagen".
        viewModel.LoadExistingImagePreview();
        viewModel.IsLoading = false;
    }

    [RelayCommand]
    private async Task NavigateToDeleteProduct()
    {
        var view = new DeleteProductView();
        var viewModel = App.AppHost!.Services.GetRequiredService<DeleteProductViewModel>();

        viewModel.ProductIdToDelete = Id;
        viewModel.ProductName = ProductName;
        viewModel.ImagePath = ImagePath;

        view.DataContext = viewModel;

        var result = await DialogHost.Show(view, "RootDialog");

        if (result is bool saveChanges && saveChanges)
        {
            await ProductsViewModel!.RefreshViewModelAsync();
        }
    }

    /// <summary>
    /// Both stock commands are disabled for products that do not track stock.
    /// </summary>
    private bool CanAdjustStock() => TracksStock;

    [RelayCommand(CanExecute = nameof(CanAdjustStock))]
    private async Task OpenAddStockDialog()
    {
        var view = new AddProductStockDialog();
        var viewModel = App.AppHost!.Services.GetRequiredService<AddProductStockDialogViewModel>();
        viewModel.Id = Id;
        viewModel.ProductName = ProductName;
        viewModel.CurrentStock = Stock;
        viewModel.SoldBy = SoldBy;
        viewModel.ProductsViewModel = ProductsViewModel!;
        view.DataContext = viewModel;

        // The dialog must close with a (quantity, reason) tuple for stock to change; any other
        // result does nothing.
        if (await DialogHost.Show(view, "RootDialog") is ValueTuple<decimal, string> values)
        {
            await AddStock(values.Item1, values.Item2);
        }
    }

    /// <summary>
    /// The product is re-read by Id, so the change is applied to the stored stock, not to this
    /// row's copy. For stored stock 5 and a quantity of 3, the movement records StockSnapshot 5 and
    /// StockAfterMovement 8. If the product is not found, nothing is saved and the transaction is
    /// disposed without a commit.
    /// </summary>
    private async Task AddStock(decimal quantityToAdd, string reason)
    {
        using var context = _contextFactory.CreateDbContext();

        var transaction = await context.Database.BeginTransactionAsync();

        try
        {
            var product = await context.Products.FindAsync(Id);

            if (product != null)
            {
                var stockBefore = product.Stock;

                product.Stock += quantityToAdd;

                var inventoryMovement = new ProductInventoryMovement
                {
                    ProductId = Id,
                    MovementType = InventoryMovementType.StockIncrease,
                    Quantity = quantityToAdd,
                    MovementDateTime = DateTime.UtcNow,
                    StockAfterMovement = product.Stock,
                    StockSnapshot = stockBefore,
                    Reason = reason,
                    ProductNameSnapshot = product.ProductName
                };

                context.ProductInventoryMovements.Add(inventoryMovement);

                // The save runs before the commit, so if the save throws, the commit is skipped
                // and disposing the uncommitted transaction rolls it back.
                await context.SaveChangesAsync();

                await transaction.CommitAsync();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "A manual inventory adjustment failed for product {ProductId}", Id);

            // Any dialog still open on the root host is closed before the error box is shown.
            if (DialogHost.IsDialogOpen("RootDialog"))
            {
                DialogHost.Close("RootDialog");
            }

            MessageBox.Show(
                "Ocurrió un error y ningún dato fue modificado.\n\nDetalle: " + ex.Message,
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }

        // The list reloads after success, after a failure and when the product was not found.
        await ProductsViewModel!.RefreshViewModelAsync();
    }

    [RelayCommand(CanExecute = nameof(CanAdjustStock))]
    private async Task OpenReduceStockDialog()
    {
        var view = new RemoveProductStockDialog();
        var viewModel = App.AppHost!.Services.GetRequiredService<RemoveProductStockDialogViewModel>();
        viewModel.Id = Id;
        viewModel.ProductName = ProductName;
        viewModel.CurrentStock = Stock;
        viewModel.SoldBy = SoldBy;
        view.DataContext = viewModel;

        if (await DialogHost.Show(view, "RootDialog") is ValueTuple<decimal, string> values)
        {
            await ReduceStock(values.Item1, values.Item2);
        }
    }

    /// <summary>
    /// This mirrors AddStock but subtracts, and nothing here stops the result from going below
    /// zero. For stored stock 2 and a quantity of 5, StockSnapshot is 2 and StockAfterMovement is
    /// −3. The recorded Quantity stays as entered, and the direction comes from MovementType.
    /// </summary>
    private async Task ReduceStock(decimal quantityToReduce, string reason)
    {
        using var context = _contextFactory.CreateDbContext();

        var transaction = await context.Database.BeginTransactionAsync();

        try
        {
            var product = await context.Products.FindAsync(Id);

            if (product != null)
            {
                var stockBefore = product.Stock;

                product.Stock -= quantityToReduce;

                var inventoryMovement = new ProductInventoryMovement
                {
                    ProductId = Id,
                    MovementType = InventoryMovementType.StockDecrease,
                    Quantity = quantityToReduce,
                    MovementDateTime = DateTime.UtcNow,
                    StockAfterMovement = product.Stock,
                    StockSnapshot = stockBefore,
                    Reason = reason,
                    ProductNameSnapshot = product.ProductName
                };

                context.ProductInventoryMovements.Add(inventoryMovement);

                // Stock and movement are saved together, so the stock change and its log entry are
                // committed as one unit.
                await context.SaveChangesAsync();

                await transaction.CommitAsync();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "A manual inventory adjustment failed for product {ProductId}", Id);

            if (DialogHost.IsDialogOpen("RootDialog"))
            {
                DialogHost.Close("RootDialog");
            }

            MessageBox.Show(
                "Ocurrió un error y ningún dato fue modificado.\n\nDetalle: " + ex.Message,
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }

        // The reload runs whether or not the reduction succeeded, so the row reflects whatever is
        // stored in the database.
        await ProductsViewModel!.RefreshViewModelAsync();
    }

}
