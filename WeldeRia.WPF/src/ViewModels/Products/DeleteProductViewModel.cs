/*
 * Drives a confirm-delete dialog for one product; the caller sets ProductIdToDelete, ProductName
 * and ImagePath before the delete command runs. The command first queries sale details through a
 * fresh database context, and if any reference the product it switches the dialog to its
 * sold-product state instead of deleting. Otherwise it deletes the product through CrudService,
 * removes the image file, and closes the root dialog whatever the outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WeldeRia.EntityFramework;
using System.IO;
using WeldeRia.WPF.Services;



namespace WeldeRia.WPF.ViewModels.Products
{
    public partial class DeleteProductViewModel : ObservableObject
    {
        /// <summary>
        /// Set on the first delete attempt and never cleared, so CanDeleteProduct reports false
        /// from then on for this instance.
        /// </summary>
        private bool deletedPressed = false;
        private readonly CrudService _crudService;
        private readonly MainViewModel _mainViewModel;
        private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

        public int ProductIdToDelete { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string ImagePath { get; set; }
        public string ConfirmationMessage { get => $"¿Está seguro que desea eliminar el producto {ProductName}?\n\nTambién se eliminará su historial de inventario: el stock inicial y todos los ajustes manuales registrados para este producto. Esta acción no se puede deshacer."; }


        /// <summary>
        /// Dialog state flag: true shows the question and main buttons, false shows the
        /// sold-product message and OK button; the attributes raise change notifications for the
        /// three derived properties when it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WasSelledMessageVisibility))]
        [NotifyPropertyChangedFor(nameof(MainButtonsVisibility))]
        [NotifyPropertyChangedFor(nameof(OkButtonVisibility))]
        private bool confirmationMessageVisibility = true;
        public bool WasSelledMessageVisibility => !ConfirmationMessageVisibility;
        public bool MainButtonsVisibility => ConfirmationMessageVisibility ? true : false;
        public bool OkButtonVisibility => !ConfirmationMessageVisibility;

        public DeleteProductViewModel(CrudService crudService, MainViewModel mainViewModel, IDbContextFactory<ZenravanDbContext> contextFactory )
        {
            _crudService = crudService;
            _mainViewModel = mainViewModel;
            _contextFactory = contextFactory;
        }

        [RelayCommand(CanExecute = nameof(CanDeleteProduct))]
        private async Task DeleteProduct()
        {
            deletedPressed = true;
            if (ProductWasSelled())
            {
                // Leaves the dialog open with nothing deleted and no image removed.
                ConfirmationMessageVisibility = false;
                return;
            }
            try
            {
                await _crudService.DeleteItem<Domain.Models.Product>(ProductIdToDelete);
                // Runs only after DeleteItem completes without throwing, so a failed delete keeps
                // the image file.
                DeleteExistingImage(ImagePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al eliminar el producto: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and failure alike, passing true as the dialog result both times.
                DialogHost.Close("RootDialog", true);
            }

        }

        private bool CanDeleteProduct()
        {
            if (deletedPressed) { return false; }
            return true;
        }

        private void DeleteExistingImage(string imagePath)
        {
            var absolutePath = ProductImageService.GetAbsolutePath(imagePath);
            // A path that cannot be resolved, or a file that is already gone, means there is
            // nothing to remove.
            if (absolutePath == null) return;
            if (!File.Exists(absolutePath)) return;
            File.Delete(absolutePath);
        }

        private bool ProductWasSelled()
        {
            // Short-lived context, disposed when the method returns.
            using var context = _contextFactory.CreateDbContext();
            return context.SaleDetails.Any(sd => sd.ProductId == ProductIdToDelete);
        }
    }
}
