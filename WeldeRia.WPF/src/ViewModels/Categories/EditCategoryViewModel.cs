/*
 * Rename step for one category inside the categories dialog. The name field starts as the current
 * name and is validated as required and no longer than CategoryNameMaxLength. The save command is
 * enabled only while there are no validation errors. Saving trims the name, skips the write if
 * nothing changed, and otherwise writes through CrudService and has the owner reload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;

namespace WeldeRia.WPF.ViewModels.Categories;

public partial class EditCategoryViewModel : ObservableValidator
{
    private readonly string _originalName;
    private readonly CrudService _crudService;
    private readonly CategoriesDialogViewModel _owner;

    public int Id { get; }

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(EditCategoryCommand))]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    [MaxLength(CategoriesDialogViewModel.CategoryNameMaxLength, ErrorMessage = "Máximo 30 caracteres")]
    private string categoryName;

    public EditCategoryViewModel(CrudService crudService, CategoriesDialogViewModel owner, CategoryItemViewModel category)
    {
        _crudService = crudService;
        _owner = owner;
        Id = category.Id;
        _originalName = category.CategoryName;
        // The backing field is assigned directly, so no validation or notification runs in the
        // constructor and the command starts out enabled.
        categoryName = category.CategoryName;
    }

    [RelayCommand(CanExecute = nameof(CanEditCategory))]
    private async Task EditCategory()
    {
        await Task.Yield();

        string trimmed = CategoryName.Trim();
        // For example, original "Ropa" and typed " Ropa " trim to "Ropa", so the step returns to
        // the list with no write and no reload.
        if (trimmed == _originalName)
        {
            _owner.ShowList();
            return;
        }

        await _crudService.EditItemAsync<Category>(Id, new Category { Id = Id, CategoryName = trimmed });
        await _owner.ShowListAfterChangeAsync();
    }

    private bool CanEditCategory()
    {
        return !HasErrors;
    }

    [RelayCommand]
    private void Cancel()
    {
        _owner.ShowList();
    }
}
