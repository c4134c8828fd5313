/*
 * Backs a product edit form. It holds field values that the caller fills in, validates them with
 * data annotations and two custom validators, and saves them through a query that writes a fixed
 * list of columns plus the stock-tracking choice. The caller sets Id, CategoryId,
 * OriginalImagePath, Stock and TracksStockOnOpen, then calls LoadCategories and
 * LoadExistingImagePreview, which read those values. Derived texts such as StockSummary and
 * SoldByProblem are refreshed through change notifications raised by TracksStock and IsBulk. The
 * save command checks the barcode, stores any newly picked image, writes the row, deletes a
 * replaced image only after success, and closes the root dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Products;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Products;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Products;

public partial class EditProductViewModel : ObservableValidator
{
    /// <summary>
    /// Key of the product being edited. It goes into the saved entity, into SaveAsync, and along
    /// with the barcode into both owner lookups.
    /// </summary>
    public int Id { get; set; }

    // Non-null while the barcode being edited is already used by another
    // item; the message names that item. It is set after a failed edit
    // attempt and reset the moment the barcode changes again.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBarcodeConflict))]
    private string barcodeConflictMessage;

    /// <summary>
    /// Recomputed through the NotifyPropertyChangedFor on barcodeConflictMessage, so the view sees
    /// it whenever the message is set or cleared.
    /// </summary>
    public bool HasBarcodeConflict => BarcodeConflictMessage != null;

    /// <summary>
    /// Each change revalidates this field and requeries EditProductCommand, whose CanEditProduct
    /// refuses while HasErrors is true.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    [MaxLength(100, ErrorMessage = "Máximo 100 carácteres")]
    private string productName;

    /// <summary>
    /// Optional, since there is no Required attribute. The value is normalized only at save time,
    /// and the normalized form is what gets checked and stored.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    [MaxLength(50, ErrorMessage = "Máximo 50 caracteres")]
    private string barcode;

    /// <summary>
    /// Generated hook run on every barcode change, so a conflict message never outlives the value
    /// it was about.
    /// </summary>
    partial void OnBarcodeChanged(string value)
    {
        BarcodeConflictMessage = null;
    }

    /// <summary>
    /// Required rejects null. The Range attribute rejects anything below 0.01, so 0 and negative
    /// prices fail with the same message.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    [Range(0.01, double.MaxValue, ErrorMessage = "El precio unitario no puede ser negativo o 0")]
    private decimal? unitPrice;

    /// <summary>
    /// Required but without a range, so 0 passes and is read by HasWholesalePrice as having no
    /// wholesale price.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    private decimal? wholesalePrice;

    /// <summary>
    /// The wholesale minimum's validator reads WholesalePrice, so its error has to be recomputed
    /// here. Otherwise HasErrors, and with it the save button, would reflect the old price.
    /// </summary>
    partial void OnWholesalePriceChanged(decimal? value)
    {
        OnPropertyChanged(nameof(HasWholesalePrice));
        ValidateProperty(WholesaleMinQuantity, nameof(WholesaleMinQuantity));
    }

    /// <summary>
    /// The pattern is false for null, for 0 and for negatives. For example, null gives false, 0
    /// gives false and 2.5 gives true.
    /// </summary>
    public bool HasWholesalePrice => WholesalePrice is > 0;

    /// <summary>
    /// Required even when CanViewCost is false, so a value has to be loaded into it for the save to
    /// pass the null check.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    private decimal? costPrice;

    /// <summary>
    /// Checked by ValidateWholesaleMinQuantity. It is revalidated from OnWholesalePriceChanged and
    /// OnIsBulkChanged as well as on its own changes.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    [CustomValidation(typeof(EditProductViewModel), nameof(ValidateWholesaleMinQuantity))]
    private decimal? wholesaleMinQuantity;

    /// <summary>
    /// How many decimals the wholesale minimum can take, depending on
    /// whether the item is sold per unit or by weight.
    /// </summary>
    public int WholesaleMinDecimalPlaces => QuantityInput.DecimalPlacesFor(SoldBy);

    /// <summary>
    /// Validator for the wholesale minimum, checked against the wholesale
    /// price and the way the item is sold.
    /// </summary>
    public static ValidationResult ValidateWholesaleMinQuantity(decimal? minimum, ValidationContext context)
    {
        // ValidateProperty runs on this instance, so ObjectInstance is this view model and the
        // cast gives access to the sibling properties.
        var viewModel = (EditProductViewModel)context.ObjectInstance;
        // A non-null result is used as the error text; null means the minimum is acceptable for
        // the current price and sale mode.
        var problem = ProductForm.WholesaleMinimumProblem(
            viewModel.WholesalePrice, minimum, viewModel.IsBulk);

        return problem is null
            ? ValidationResult.Success
            : new ValidationResult(problem);
    }

    /// <summary>
    /// Read only by LoadCategories to pick the initial SelectedCategory; the save takes
    /// SelectedCategory?.Id instead.
    /// </summary>
    public int? CategoryId { get; set; }

    /// <summary>
    /// Cleared and refilled by LoadCategories.
    /// </summary>
    public ObservableCollection<Category> Categories { get; } = new();

    [ObservableProperty]
    private Category selectedCategory;

    [ObservableProperty]
    private bool status;

    /// <summary>
    /// Relative image path the product had when the form opened. It feeds the preview, is kept when
    /// no new image is picked, and names the file to delete once it is replaced or removed.
    /// </summary>
    public string OriginalImagePath { get; set; }

    // The stock the product has right now; shown in the stock summary and
    // checked when the product is switched to per-unit sale.
    public decimal Stock { get; set; }

    // Whether the product tracked stock when the form was opened.
    public bool TracksStockOnOpen { get; set; } = true;

    /// <summary>
    /// Toggling this refreshes five derived properties and, through OnTracksStockChanged, the
    /// StartingStock error.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStartingToTrack))]
    [NotifyPropertyChangedFor(nameof(StockSummary))]
    [NotifyPropertyChangedFor(nameof(HasStockSummary))]
    [NotifyPropertyChangedFor(nameof(SoldByProblem))]
    [NotifyPropertyChangedFor(nameof(HasSoldByProblem))]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    private bool tracksStock = true;

    /// <summary>
    /// Validated only while IsStartingToTrack holds; the save sends StartingStock ?? 0.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    [CustomValidation(typeof(EditProductViewModel), nameof(ValidateStartingStock))]
    private decimal? startingStock;

    /// <summary>
    /// True only when tracking is switched on in this form. For example, a product opened with
    /// TracksStockOnOpen false whose box is then checked gives true.
    /// </summary>
    public bool IsStartingToTrack => TracksStock && !TracksStockOnOpen;

    /// <summary>
    /// How many decimals the stock can take, depending on whether the item
    /// is sold per unit or by weight.
    /// </summary>
    public int StockDecimalPlaces => QuantityInput.DecimalPlacesFor(SoldBy);

    /// <summary>
    /// A per-unit product can only start tracking by declaring a whole
    /// amount — "3.7 packs" is not a thing, so a decimal stock is rejected
    /// with an actionable message.
    /// </summary>
    public static ValidationResult ValidateStartingStock(decimal? stock, ValidationContext context)
    {
        var viewModel = (EditProductViewModel)context.ObjectInstance;

        // Products that already tracked stock, or that will not track it, skip the check, so any
        // value including null passes.
        if (!viewModel.IsStartingToTrack)
        {
            return ValidationResult.Success;
        }

        // An empty box is rejected, but 0 is accepted, as the message says.
        if (stock is null)
        {
            return new("Escribe cuánto tienes, aunque sea 0");
        }
        // Only per-unit products are checked. With a starting stock of 3.7, a per-unit product
        // fails here, while a bulk product returns success.
        if (!viewModel.IsBulk && !QuantityInput.HasAllowedDecimals(stock.Value, SoldBy.Unit))
        {
            return new("El stock de un producto por unidad debe ser un número entero");
        }

        return ValidationResult.Success;
    }

    /// <summary>
    /// Human-readable one-liner for the stock state and consequences.
    /// </summary>
    public string StockSummary
    {
        get
        {
            // Empty while tracking is just being switched on, which makes HasStockSummary false so
            // the summary is hidden.
            if (IsStartingToTrack)
            {
                return string.Empty;
            }

            // Formatted with the current thread's culture, so the decimal separator follows the
            // machine settings.
            var stock = QuantityInput.Render(Stock, Thread.CurrentThread.CurrentCulture);
            if (TracksStock)
            {
                return $"Stock actual: {stock}";
            }
            // With tracking turned off, a product that tracked stock on open warns that its stock,
            // for example 5, will become 0; one that never tracked just says there is no stock
            // control.
            return TracksStockOnOpen
                ? $"Su stock ({stock}) pasará a 0"
                : $"Sin control de stock";
        }
    }

    /// <summary>
    /// Works because every branch of StockSummary returns a non-null string.
    /// </summary>
    public bool HasStockSummary => StockSummary.Length > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceHint))]
    [NotifyPropertyChangedFor(nameof(SoldByProblem))]
    [NotifyPropertyChangedFor(nameof(HasSoldByProblem))]
    [NotifyPropertyChangedFor(nameof(WholesaleMinDecimalPlaces))]
    [NotifyPropertyChangedFor(nameof(StockDecimalPlaces))]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    private bool isBulk;

    /// <summary>
    /// Presents IsBulk as a SoldBy value. The setter goes through IsBulk, so that property's change
    /// notifications and OnIsBulkChanged still run.
    /// </summary>
    public SoldBy SoldBy
    {
        get => IsBulk ? SoldBy.Bulk : SoldBy.Unit;
        set => IsBulk = value == SoldBy.Bulk;
    }

    public string PriceHint => ProductForm.PriceHint(IsBulk);

    /// <summary>
    /// Why the current "Se vende" choice cannot be applied, or empty while the
    /// product is convertible. A product can only become sellable by the
    /// whole — from a decimal stock the cashier must first set a whole
    /// amount; it can drop back to decimals without limits.
    /// </summary>
    public string SoldByProblem
    {
        get
        {
            // There is no problem when selling by weight, when tracking is off now or was off on
            // open, or when the stock already has the decimals a per-unit product allows.
            if (IsBulk
                || !TracksStock
                || !TracksStockOnOpen
                || QuantityInput.HasAllowedDecimals(Stock, SoldBy.Unit))
            {
                return string.Empty;
            }

            // Reached only for a per-unit product that keeps tracked stock with disallowed
            // decimals. For example, Stock 2.5 produces this message, while Stock 3 would have
            // returned empty above.
            var stock = QuantityInput.Render(Stock, Thread.CurrentThread.CurrentCulture);
            return $"El stock actual ({stock}) tiene decimales. Ajústalo a un número entero para venderlo por unidad.";
        }
    }

    public bool HasSoldByProblem => SoldByProblem.Length > 0;

    public bool EditProductVisibility => !IsLoading;

    /// <summary>
    /// Whether the signed-in user may see the cost price. Resolved once,
    /// when the screen is created.
    /// </summary>
    public bool CanViewCost { get; }

    /// <summary>
    /// Starts true, so the form content stays hidden until something sets it to false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditProductVisibility))]
    private bool isLoading = true;

    // Switching between per-unit and by-weight sale changes what both
    // quantity validators accept, so both are rechecked.
    partial void OnIsBulkChanged(bool value)
    {
        // Both validators read IsBulk, so their errors are recomputed right after it flips.
        ValidateProperty(WholesaleMinQuantity, nameof(WholesaleMinQuantity));
        ValidateProperty(StartingStock, nameof(StartingStock));
    }

    /// <summary>
    /// Toggling tracking changes IsStartingToTrack, which decides whether StartingStock is checked
    /// at all.
    /// </summary>
    partial void OnTracksStockChanged(bool value) =>
        ValidateProperty(StartingStock, nameof(StartingStock));

    public EditProductViewModel(
        CrudService crudService,
        NavigationStore navigationStore,
        ProductImageService productImageService,
        ProductBarcodeQuery productBarcodeQuery,
        ProductEditQuery productEditQuery,
        UserSessionStore session)
    {
        // The permission is read once here; later session changes are not reflected.
        CanViewCost = session.Allows(UserPermissions.ViewCost);
        _crudService = crudService;
        _navigationStore = navigationStore;
        _productImageService = productImageService;
        _productBarcodeQuery = productBarcodeQuery;
        _productEditQuery = productEditQuery;
    }

    /// <summary>
    /// Frozen bitmap shown in the form; setting it to null hides the image through HasProductImage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProductImage))]
    private System.Windows.Media.Imaging.BitmapImage productImagePreview;

    /// <summary>
    /// Full path of a file the user picked. A non-blank value means the save will store a new
    /// image.
    /// </summary>
    [ObservableProperty]
    private string selectedImagePath;

    /// <summary>
    /// Set by ClearProductImage and reset by either image load. It only matters at save when no new
    /// image was picked.
    /// </summary>
    [ObservableProperty]
    private bool removeImage;

    public bool HasProductImage => ProductImagePreview != null;

    /// <summary>
    /// Set once the product has been saved; keeps the save command from
    /// running again.
    /// </summary>
    private bool _editPressed;

    private readonly CrudService _crudService;

    private readonly NavigationStore _navigationStore;

    private readonly ProductImageService _productImageService;

    private readonly ProductBarcodeQuery _productBarcodeQuery;

    private readonly ProductEditQuery _productEditQuery;

    [RelayCommand(CanExecute = nameof(CanEditProduct))]
    private async Task EditProduct()
    {
        // Normalized once so that the lookup and the stored entity use the same value.
        var barcode = ProductBarcode.Normalize(Barcode);
        // The ownership check runs before any file is stored, so a conflict returns without
        // leaving an image behind.
        var owner = await _productBarcodeQuery.FindOwnerNameAsync(barcode, Id);
        if (owner is not null)
        {
            BarcodeConflictMessage = ProductBarcode.DescribeConflict(owner);
            return;
        }

        // imagePath starts as the current image. storedImagePath remembers a file created by this
        // attempt so it can be deleted on failure, and replacesOriginal marks the old file for
        // deletion after a successful save.
        var imagePath = OriginalImagePath;
        string? storedImagePath = null;
        var replacesOriginal = false;

        if (!string.IsNullOrWhiteSpace(SelectedImagePath))
        {
            try
            {
                // The returned path is what the product row will reference.
                imagePath = _productImageService.SaveProductImage(SelectedImagePath);
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(
                    "No se pudo guardar la imagen del producto.\nDetalle: " + exception.Message,
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);

                return;
            }

            storedImagePath = imagePath;

            // The old picture is deleted only after the product has been saved with the new one;
            // if anything fails first the product keeps its original image file.
            if (!string.IsNullOrWhiteSpace(OriginalImagePath))
            {
                replacesOriginal = true;
            }
        }
        else if (RemoveImage)
        {
            if (!string.IsNullOrWhiteSpace(OriginalImagePath))
            {
                replacesOriginal = true;
            }

            // A null path clears the product's image reference.
            imagePath = null;
        }

        var unitPrice = UnitPrice;
        var wholesalePrice = WholesalePrice;
        var costPrice = CostPrice;

        // Field validation only runs when a value is set, so untouched empty prices are caught
        // here. The image stored above is deleted so no unreferenced file remains.
        if (unitPrice is null || wholesalePrice is null || costPrice is null)
        {
            System.Windows.MessageBox.Show(
                "Faltan datos del producto. Revisa los precios.",
                "Producto incompleto",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            if (storedImagePath is not null)
            {
                TryDeleteExistingImage(storedImagePath, out _);
            }

            return;
        }

        // Stock carries the value loaded on open. Stock is not in the saved column list; tracking
        // changes reach SaveAsync through the last two arguments instead.
        var productEntity = new Product
        {
            Id = Id,
            ProductName = ProductName ?? string.Empty,
            Barcode = barcode,
            UnitPrice = unitPrice.Value,
            WholesalePrice = wholesalePrice.Value,
            WholesaleMinQuantity = ProductForm.WholesaleMinimumToStore(wholesalePrice.Value, WholesaleMinQuantity),
            CostPrice = costPrice.Value,
            CategoryId = SelectedCategory?.Id,
            Status = Status,
            Stock = Stock,
            SoldBy = SoldBy,
            ImagePath = imagePath
        };

        // Both failure paths below remove the new image first, then either report a barcode
        // conflict inline or show the error in a message box.
        try
        {
            // Only the fields this form edits are saved.
            await _productEditQuery.SaveAsync(
                Id,
                productEntity,
                new[]
                {
                    "ProductName",
                    "Barcode",
                    "UnitPrice",
                    "WholesalePrice",
                    "WholesaleMinQuantity",
                    "CostPrice",
                    "CategoryId",
                    "Status",
                    "SoldBy",
                    "ImagePath"
                },
                TracksStock,
                StartingStock ?? 0);
        }
        catch (Exception exception)
        {
            // A new image stored for this attempt is not referenced by the product row.
            if (storedImagePath is not null)
            {
                TryDeleteExistingImage(storedImagePath, out _);
            }

            // A barcode taken between the check above and the save.
            if (ProductBarcodeQuery.IsBarcodeConflict(exception))
            {
                // The owner is looked up again so the message names whoever now holds the barcode.
                var ownerAgain = await _productBarcodeQuery.FindOwnerNameAsync(barcode, Id);
                BarcodeConflictMessage = ProductBarcode.DescribeConflict(ownerAgain);
                return;
            }

            System.Windows.MessageBox.Show(
                "Ocurrió un error al intentar editar el producto.\nDetalle: " + exception.Message,
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);

            return;
        }

        // The old file is deleted only after the row points elsewhere. If deletion fails, the user
        // is told but the save stands and the dialog still closes.
        if (replacesOriginal && !TryDeleteExistingImage(OriginalImagePath, out var deleteError))
        {
            System.Windows.MessageBox.Show(
                deleteError,
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }

        _editPressed = true;

        // Closes the dialog host named "RootDialog" with true as its result.
        DialogHost.Close("RootDialog", true);
    }

    [RelayCommand]
    private void SelectProductImage()
    {
        // The filter and CheckFileExists shape what the dialog offers; the extension and size are
        // still checked below on the chosen path.
        var dialog = new OpenFileDialog
        {
            Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            Multiselect = false,
            CheckFileExists = true
        };

        var result = dialog.ShowDialog();

        // ShowDialog returns a nullable bool, so both cancel (false) and null end here.
        if (result != true)
        {
            return;
        }

        var filePath = dialog.FileName;

        // A typed file name can have any extension, so the extension is checked on the returned
        // path.
        if (!IsSupportedImageExtension(filePath))
        {
            System.Windows.MessageBox.Show(
                "Formato de imagen no permitido. Usa PNG o JPG.",
                "Imagen inválida",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        if (!IsFileSizeValid(filePath))
        {
            System.Windows.MessageBox.Show(
                "La imagen seleccionada supera el tamaño máximo de 20 MB.",
                "Imagen muy pesada",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        try
        {
            // The preview is decoded before the path is stored. A file that fails to load
            // therefore leaves the previous selection and flags unchanged.
            ProductImagePreview = LoadPreviewImage(filePath);
            SelectedImagePath = filePath;
            RemoveImage = false;
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                "No se pudo cargar la imagen seleccionada. Verifica que el archivo sea válido.\nDetalle: " + exception.Message,
                "Imagen inválida",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ClearProductImage()
    {
        // Clears any pending pick and marks the existing image for removal at the next save.
        ProductImagePreview = null;
        SelectedImagePath = null;
        RemoveImage = true;
    }

    private bool CanEditProduct()
    {
        if (_editPressed)
        {
            return false;
        }

        // Covers the wholesale minimum too, which is revalidated whenever the
        // wholesale price changes.
        if (HasErrors)
        {
            return false;
        }

        // A sale-mode problem is not a validation error, so it is checked on its own.
        if (HasSoldByProblem)
        {
            return false;
        }

        return true;
    }

    public async Task LoadCategories()
    {
        // Cleared first so repeated calls do not duplicate entries.
        Categories.Clear();

        var categories = await _crudService.GetItems<Category>();

        foreach (var category in categories)
        {
            Categories.Add(category);
        }

        // Null when CategoryId is null or matches no loaded category.
        SelectedCategory = Categories.FirstOrDefault(category => category.Id == CategoryId);
    }

    public void LoadExistingImagePreview()
    {
        if (string.IsNullOrWhiteSpace(OriginalImagePath))
        {
            return;
        }

        // A null result and a missing file are both treated as having no image, without any
        // message.
        var absolutePath = ProductImageService.GetAbsolutePath(OriginalImagePath);

        if (absolutePath is null || !System.IO.File.Exists(absolutePath))
        {
            return;
        }

        try
        {
            ProductImagePreview = LoadPreviewImage(absolutePath);
            // Loading the stored image undoes a pending removal.
            RemoveImage = false;
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                "No se pudo cargar la imagen del producto.\nDetalle: " + exception.Message,
                "Imagen inválida",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    internal static bool IsSupportedImageExtension(string filePath)
    {
        // GetExtension returns an empty string when there is no extension, which matches none of
        // the three.
        var extension = System.IO.Path.GetExtension(filePath);

        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsFileSizeValid(string filePath)
    {
        var fileInfo = new System.IO.FileInfo(filePath);
        // 20 × 1024 × 1024 = 20,971,520 bytes; a file of exactly that size is accepted.
        const long twentyMegaBytes = 20 * 1024 * 1024;

        return fileInfo.Length <= twentyMegaBytes;
    }

    internal static System.Windows.Media.Imaging.BitmapImage LoadPreviewImage(string filePath)
    {
        // With CacheOption OnLoad, EndInit reads the whole stream, so disposing the stream on
        // return leaves the image intact and does not hold the file open. Freeze makes the bitmap
        // immutable and usable from other threads.
        using var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        var image = new System.Windows.Media.Imaging.BitmapImage();

        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();

        return image;
    }

    /// <summary>
    /// A null resolved path or a missing file counts as success. Only an exception from Delete
    /// returns false, with a message the caller can show.
    /// </summary>
    private static bool TryDeleteExistingImage(string? imagePath, out string? errorMessage)
    {
        errorMessage = null;

        var absolutePath = ProductImageService.GetAbsolutePath(imagePath);

        if (absolutePath is null)
        {
            return true;
        }

        if (!System.IO.File.Exists(absolutePath))
        {
            return true;
        }

        try
        {
            System.IO.File.Delete(absolutePath);
            return true;
        }
        catch (Exception exception)
        {
            errorMessage =
                "No se pudo eliminar la imagen anterior del producto." +
                "\nDetalle: " + exception.Message;

            return false;
        }
    }
}
