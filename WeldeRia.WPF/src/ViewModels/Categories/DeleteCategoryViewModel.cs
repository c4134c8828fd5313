/*
 * Confirmation step for deleting one category inside the categories dialog. Id, name and product
 * count are copied from the chosen row when the step opens. Confirming deletes through CrudService
 * and then asks the owner to reload and return to the list. Cancelling returns to the list without
 * a reload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;

namespace WeldeRia.WPF.ViewModels.Categories;

public partial class DeleteCategoryViewModel : ObservableObject
{
    private readonly CrudService _crudService;
    private readonly CategoriesDialogViewModel _owner;

    public int CategoryIdToDelete { get; }
    public string CategoryName { get; }
    public int ProductCount { get; }
    public string ConfirmationMessage => $"¿Está seguro que desea eliminar la categoría {CategoryName}?";
    public string RelatedProductsWarningMessage => $"Esta categoría tiene {Domain.Text.Plural.Count(ProductCount, "producto", "productos")}. Si la elimina, esos productos quedarán sin categoría.";
    /// <summary>
    /// The warning appears only for a positive count, and that count is the one captured when the
    /// step opened.
    /// </summary>
    public bool ShowRelatedProductsWarning => ProductCount > 0;

    public DeleteCategoryViewModel(CrudService crudService, CategoriesDialogViewModel owner, CategoryItemViewModel category)
    {
        _crudService = crudService;
        _owner = owner;
        CategoryIdToDelete = category.Id;
        CategoryName = category.CategoryName;
        ProductCount = category.ProductCount;
    }

    [RelayCommand]
    private async Task DeleteCategory()
    {
        await Task.Yield();
        await _crudService.DeleteItem<Category>(CategoryIdToDelete);
        // The owner sets HasChanges and reloads, so the deleted row is gone when the list shows
        // again.
        await _owner.ShowListAfterChangeAsync();
    }

    [RelayCommand]
    private void Cancel()
    {
        _owner.ShowList();
    }
}
