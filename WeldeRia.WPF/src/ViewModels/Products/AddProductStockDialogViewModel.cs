/*
 * Backs a dialog that collects a quantity and an optional reason for adding stock to a product.
 * Both properties validate as they change and re-evaluate the add command, which is enabled only
 * when no errors exist and the quantity is positive. Running the command closes the RootDialog
 * host with the quantity and reason as its result.
 */
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace WeldeRia.WPF.ViewModels.Products
{
    public partial class AddProductStockDialogViewModel : ObservableValidator
    {
        /// <summary>
        /// A null quantity passes validation, so an empty field shows no error, yet CanAddStock
        /// still keeps the command disabled.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [NotifyCanExecuteChangedFor(nameof(AddStockCommand))]
        [CustomValidation(typeof(AddProductStockDialogViewModel), nameof(ValidateQuantityToAdd))]
        private decimal? quantityToAdd;

        [ObservableProperty]
        [NotifyDataErrorInfo]
        [NotifyCanExecuteChangedFor(nameof(AddStockCommand))]
        [MaxLength(30, ErrorMessage = "Máximo 30 carácteres")]
        private string? reason;

        public int Id { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal CurrentStock { get; set; }
        public ProductsViewModel ProductsViewModel { get; set; }

        public SoldBy SoldBy { get; set; }

        public int DecimalPlaces => QuantityInput.DecimalPlacesFor(SoldBy);

        public string CurrentStockText => QuantityInput.Render(CurrentStock, CultureInfo.CurrentCulture);

        public static ValidationResult? ValidateQuantityToAdd(decimal? quantityToAdd, ValidationContext context)
        {
            var instance = (AddProductStockDialogViewModel)context.ObjectInstance;
            // Zero or a negative value fails, and the message depends on SoldBy: 0 for a Bulk
            // product gets the greater-than-zero text.
            return quantityToAdd is null || quantityToAdd > decimal.Zero
                ? ValidationResult.Success
                : new ValidationResult(instance.SoldBy == SoldBy.Bulk
                    ? "La cantidad a agregar debe ser mayor que 0"
                    : "La cantidad mínima a agregar es 1");
        }

        private bool _addStockPressed;

        [RelayCommand(CanExecute = nameof(CanAddStock))]
        private void AddStock()
        {
            _addStockPressed = true;
            // The null-forgiving access relies on CanAddStock having required a positive quantity.
            MaterialDesignThemes.Wpf.DialogHost.Close("RootDialog", (QuantityToAdd!.Value, Reason));
        }

        private bool CanAddStock()
        {
            // Once the command has run, this returns false for the rest of the dialog's life.
            if (_addStockPressed) return false;
            return !HasErrors && QuantityToAdd > decimal.Zero;
        }
    }
}
