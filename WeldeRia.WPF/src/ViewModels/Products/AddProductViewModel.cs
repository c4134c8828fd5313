using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Products;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Products;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Products;

/// <summary>
/// The form that creates a product with its starting stock, then goes back to Productos.
/// </summary>
public partial class AddProductViewModel : ObservableValidator
{
    private readonly CrudService _crudService;
    private readonly NavigationStore _navigationStore;
    private readonly ProductImageService _productImageService;
    private readonly ProductBarcodeQuery _productBarcodeQuery;

    /// <summary>Set once the product has been saved, so the save cannot run twice.</summary>
    private bool _added;

    /// <summary>Names the product that already carries the typed barcode; null while there is no conflict.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBarcodeConflict))]
    private string? barcodeConflictMessage;

    /// <summary>Whether the typed barcode belongs to another product.</summary>
    public bool HasBarcodeConflict => BarcodeConflictMessage != null;

    /// <summary>The product's name.</summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    [MaxLength(100, ErrorMessage = "Máximo 100 carácteres")]
    private string productName = string.Empty;

    /// <summary>The barcode, optional.</summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    [MaxLength(50, ErrorMessage = "Máximo 50 caracteres")]
    private string? barcode;

    partial void OnBarcodeChanged(string? value) => BarcodeConflictMessage = null;

    /// <summary>The sale price.</summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    [Range(0.01, double.MaxValue, ErrorMessage = "El precio unitario no puede ser negativo o 0")]
    private decimal? unitPrice;

    /// <summary>The wholesale price; 0 means the product has no wholesale tier.</summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    private decimal? wholesalePrice = 0m;

    partial void OnWholesalePriceChanged(decimal? value)
    {
        OnPropertyChanged(nameof(HasWholesalePrice));
        ValidateProperty(WholesaleMinQuantity, nameof(WholesaleMinQuantity));
    }

    /// <summary>Whether a wholesale price is set, which asks for its minimum.</summary>
    public bool HasWholesalePrice => WholesalePrice is > 0;

    /// <summary>The cost price.</summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    private decimal? costPrice = 0m;

    /// <summary>The quantity from which the wholesale price applies.</summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    [CustomValidation(typeof(AddProductViewModel), nameof(ValidateWholesaleMinQuantity))]
    private decimal? wholesaleMinQuantity;

    /// <summary>Checks the wholesale minimum against the wholesale price and how the product is sold.</summary>
    public static ValidationResult ValidateWholesaleMinQuantity(decimal? minimum, ValidationContext context)
    {
        var viewModel = (AddProductViewModel)context.ObjectInstance;
        var problem = ProductForm.WholesaleMinimumProblem(viewModel.WholesalePrice, minimum, viewModel.IsBulk);
        return problem is null ? ValidationResult.Success! : new ValidationResult(problem);
    }

    /// <summary>Whether the product keeps a stock count.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    private bool tracksStock = true;

    partial void OnTracksStockChanged(bool value) => ValidateProperty(StartingStock, nameof(StartingStock));

    /// <summary>The stock the product starts with; written as its initial movement.</summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    [CustomValidation(typeof(AddProductViewModel), nameof(ValidateStartingStock))]
    private decimal? startingStock = 0m;

    /// <summary>A tracked product needs a starting stock, whole when it is sold per unit.</summary>
    public static ValidationResult ValidateStartingStock(decimal? stock, ValidationContext context)
    {
        var viewModel = (AddProductViewModel)context.ObjectInstance;
        if (!viewModel.TracksStock)
            return ValidationResult.Success!;
        if (stock is null)
            return new("Escribe cuánto tienes, aunque sea 0");
        if (!viewModel.IsBulk && !QuantityInput.HasAllowedDecimals(stock.Value, SoldBy.Unit))
            return new("El stock de un producto por unidad debe ser un número entero");
        return ValidationResult.Success!;
    }

    /// <summary>Whether the product is sold by weight or measure rather than per unit.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceHint))]
    [NotifyPropertyChangedFor(nameof(WholesaleMinDecimalPlaces))]
    [NotifyPropertyChangedFor(nameof(StockDecimalPlaces))]
    [NotifyCanExecuteChangedFor(nameof(AddProductCommand))]
    private bool isBulk;

    partial void OnIsBulkChanged(bool value)
    {
        ValidateProperty(WholesaleMinQuantity, nameof(WholesaleMinQuantity));
        ValidateProperty(StartingStock, nameof(StartingStock));
    }

    /// <summary>How the product is sold.</summary>
    public SoldBy SoldBy => IsBulk ? SoldBy.Bulk : SoldBy.Unit;

    /// <summary>The price field's hint.</summary>
    public string PriceHint => ProductForm.PriceHint(IsBulk);

    /// <summary>How many decimals the wholesale minimum takes.</summary>
    public int WholesaleMinDecimalPlaces => QuantityInput.DecimalPlacesFor(SoldBy);

    /// <summary>How many decimals the starting stock takes.</summary>
    public int StockDecimalPlaces => QuantityInput.DecimalPlacesFor(SoldBy);

    /// <summary>Whether the product is active.</summary>
    [ObservableProperty]
    private bool status = true;

    /// <summary>The categories to choose from.</summary>
    public ObservableCollection<Category> Categories { get; } = new();

    /// <summary>The chosen category; none leaves the product without one.</summary>
    [ObservableProperty]
    private Category? selectedCategory;

    /// <summary>The picture chosen for the product, shown before saving.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProductImage))]
    private System.Windows.Media.Imaging.BitmapImage? productImagePreview;

    /// <summary>The file of the chosen picture.</summary>
    [ObservableProperty]
    private string? selectedImagePath;

    /// <summary>Whether a picture has been chosen.</summary>
    public bool HasProductImage => ProductImagePreview != null;

    /// <summary>Whether the signed-in user may see the cost price.</summary>
    public bool CanViewCost { get; }

    public AddProductViewModel(
        CrudService crudService,
        NavigationStore navigationStore,
        ProductImageService productImageService,
        ProductBarcodeQuery productBarcodeQuery,
        UserSessionStore session)
    {
        CanViewCost = session.Allows(UserPermissions.ViewCost);
        _crudService = crudService;
        _navigationStore = navigationStore;
        _productImageService = productImageService;
        _productBarcodeQuery = productBarcodeQuery;
    }

    /// <summary>Fills the category list.</summary>
    public async Task LoadCategories()
    {
        Categories.Clear();
        foreach (var category in await _crudService.GetItems<Category>())
        {
            Categories.Add(category);
        }
    }

    [RelayCommand]
    private async Task NavigateToProducts()
    {
        await Task.Yield();

        var productsViewModel = App.AppHost.Services.GetRequiredService<ProductsViewModel>();
        _navigationStore.NavigateTo(productsViewModel);
    }

    [RelayCommand(CanExecute = nameof(CanAddProduct))]
    private async Task AddProduct()
    {
        var barcode = ProductBarcode.Normalize(Barcode);
        var owner = await _productBarcodeQuery.FindOwnerNameAsync(barcode);
        if (owner is not null)
        {
            BarcodeConflictMessage = ProductBarcode.DescribeConflict(owner);
            return;
        }

        if (UnitPrice is not { } unitPrice || WholesalePrice is not { } wholesalePrice || CostPrice is not { } costPrice)
        {
            MessageBox.Show("Faltan datos del producto. Revisa los precios.", "Producto incompleto",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string? imagePath = null;
        if (!string.IsNullOrWhiteSpace(SelectedImagePath))
        {
            try
            {
                imagePath = _productImageService.SaveProductImage(SelectedImagePath);
            }
            catch (Exception exception)
            {
                MessageBox.Show("No se pudo guardar la imagen del producto.\nDetalle: " + exception.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        var product = new Product
        {
            ProductName = ProductName,
            Barcode = barcode,
            UnitPrice = unitPrice,
            WholesalePrice = wholesalePrice,
            WholesaleMinQuantity = ProductForm.WholesaleMinimumToStore(wholesalePrice, WholesaleMinQuantity),
            CostPrice = costPrice,
            CategoryId = SelectedCategory?.Id,
            Status = Status,
            TracksStock = TracksStock,
            Stock = TracksStock ? StartingStock ?? 0m : 0m,
            SoldBy = SoldBy,
            ImagePath = imagePath
        };

        try
        {
            await _crudService.AddProductAndCreateInitialStockMovementAsync(product);
        }
        catch (Exception exception)
        {
            // The picture stored above belongs to no product now.
            _productImageService.DeleteImage(imagePath);

            // A barcode taken between the check above and the save.
            if (ProductBarcodeQuery.IsBarcodeConflict(exception))
            {
                BarcodeConflictMessage = ProductBarcode.DescribeConflict(
                    await _productBarcodeQuery.FindOwnerNameAsync(barcode));
                return;
            }

            MessageBox.Show("Ocurrió un error al intentar agregar el producto.\nDetalle: " + exception.Message,
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _added = true;
        await NavigateToProducts();
    }

    private bool CanAddProduct() =>
        !_added && !HasErrors && !string.IsNullOrWhiteSpace(ProductName) && UnitPrice is not null;

    [RelayCommand]
    private void SelectProductImage()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            Multiselect = false,
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
            return;

        var filePath = dialog.FileName;
        if (!EditProductViewModel.IsSupportedImageExtension(filePath))
        {
            MessageBox.Show("Formato de imagen no permitido. Usa PNG o JPG.", "Imagen inválida",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!EditProductViewModel.IsFileSizeValid(filePath))
        {
            MessageBox.Show("La imagen seleccionada supera el tamaño máximo de 20 MB.", "Imagen muy pesada",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            ProductImagePreview = EditProductViewModel.LoadPreviewImage(filePath);
            SelectedImagePath = filePath;
        }
        catch (Exception exception)
        {
            MessageBox.Show("No se pudo cargar la imagen seleccionada. Verifica que el archivo sea válido.\nDetalle: " + exception.Message,
                "Imagen inválida", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ClearProductImage()
    {
        ProductImagePreview = null;
        SelectedImagePath = null;
    }
}
