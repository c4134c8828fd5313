/*
 * Backs the dialog that takes stock out of a product. The caller sets Id, ProductName,
 * CurrentStock and SoldBy; the user then enters a quantity and an optional reason. ReduceStock
 * closes the "RootDialog" host with those two values as its result. Each change to the quantity or
 * the reason is validated when set and re-evaluates CanReduceStock. The button is therefore
 * enabled only while the quantity is positive, no field has errors, and it has not been pressed
 * yet.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.ViewModels.Products
{
    public partial class RemoveProductStockDialogViewModel : ObservableValidator
    {
        public int Id { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal CurrentStock { get; set; }

        // The unit of sale decides how many decimal places the quantity input accepts.
        public SoldBy SoldBy { get; set; }
        public int DecimalPlaces => QuantityInput.DecimalPlacesFor(SoldBy);
        public string CurrentStockText => QuantityInput.Render(CurrentStock, CultureInfo.CurrentCulture);

        /// <summary>
        /// A null quantity passes validation, so an empty box shows no error, yet CanReduceStock
        /// still keeps the command disabled.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(RemoveProductStockDialogViewModel), nameof(ValidateStockToReduce))]
        [NotifyCanExecuteChangedFor(nameof(ReduceStockCommand))]
        private decimal? quantityToReduce;

        [ObservableProperty]
        [NotifyDataErrorInfo]
        [MaxLength(30, ErrorMessage = "Máximo 30 carácteres")]
        [NotifyCanExecuteChangedFor(nameof(ReduceStockCommand))]
        private string? reason;

        /// <summary>
        /// Once set, CanReduceStock returns false, so a second press cannot close the host again.
        /// </summary>
        private bool _reducePressed;

        [RelayCommand(CanExecute = nameof(CanReduceStock))]
        private void ReduceStock()
        {
            _reducePressed = true;
            // The result is a tuple of the quantity and the reason; the reason may be null.
            DialogHost.Close("RootDialog", (QuantityToReduce!.Value, Reason));
        }

        private bool CanReduceStock()
        {
            if (_reducePressed)
            {
                return false;
            }

            if (HasErrors)
            {
                return false;
            }

            if (QuantityToReduce is null or <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads SoldBy and CurrentStock from the instance, so both must be set before the user
        /// types. With CurrentStock 5, entering 6 gives the stock error. Entering 0 gives the
        /// per-unit message, or the greater-than-zero message for Bulk.
        /// </summary>
        public static ValidationResult? ValidateStockToReduce(decimal? quantityToReduce, ValidationContext context)
        {
            var vm = (RemoveProductStockDialogViewModel)context.ObjectInstance;

            if (quantityToReduce is null)
            {
                return ValidationResult.Success;
            }

            if (quantityToReduce <= 0)
            {
                return new ValidationResult(vm.SoldBy == SoldBy.Bulk
                    ? "La cantidad a reducir debe ser mayor que 0"
                    : "La cantidad mínima a reducir es 1");
            }

            if (quantityToReduce > vm.CurrentStock)
            {
                return new ValidationResult("La cantidad no puede ser mayor al stock disponible");
            }

            return ValidationResult.Success;
        }
    }
}
