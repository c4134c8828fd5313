/*
 * Holds one category row as a fixed snapshot of id, name and product count, and hands its Edit and
 * Delete commands to the owning dialog, which opens the matching step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.EntityFramework.Queries.Categories;

namespace WeldeRia.WPF.ViewModels.Categories;

public partial class CategoryItemViewModel : ObservableObject
{
    private readonly CategoriesDialogViewModel _owner;

    public int Id { get; }
    public string CategoryName { get; }
    public int ProductCount { get; }
    /// <summary>
    /// The count text comes from Domain.Text.Plural.Count with the singular and plural forms of the
    /// word for product.
    /// </summary>
    public string ProductCountText => Domain.Text.Plural.Count(ProductCount, "producto", "productos");

    public CategoryItemViewModel(CategoryListEntry entry, CategoriesDialogViewModel owner)
    {
        Id = entry.Id;
        CategoryName = entry.CategoryName;
        ProductCount = entry.ProductCount;
        _owner = owner;
    }

    [RelayCommand]
    private void Edit()
    {
        _owner.StartEdit(this);
    }

    [RelayCommand]
    private void Delete()
    {
        _owner.StartDelete(this);
    }
}
