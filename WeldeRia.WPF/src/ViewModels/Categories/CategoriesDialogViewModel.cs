/*
 * Runs the categories dialog, which shows a searchable list with an inline add field and can swap
 * the list for an edit or delete step held in CurrentStep. LoadCommand fills the list from
 * CategoryListQuery into an observable collection, and the UI reads it through a filtered default
 * view. Search text filters that view. Each row and each step keeps a reference back to this
 * object. Edit and delete steps end by calling ShowList, or ShowListAfterChangeAsync when they
 * wrote something, which sets HasChanges and reloads. IsLoading stays true until the first reload
 * has finished.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Windows.Data;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Categories;

namespace WeldeRia.WPF.ViewModels.Categories;

public partial class CategoriesDialogViewModel : ObservableValidator
{
    /// <summary>
    /// The edit step uses this same limit, but the error message text has 30 written into it, so
    /// the message will not follow if this value changes.
    /// </summary>
    public const int CategoryNameMaxLength = 30;

    private readonly CrudService _crudService;
    private readonly CategoryListQuery _categoryListQuery;

    /// <summary>
    /// The view is what the UI binds to, so the filter applies there, while _categories keeps every
    /// loaded row.
    /// </summary>
    public ICollectionView CategoriesCollectionView { get; }
    public bool IsListVisible => CurrentStep is null;
    /// <summary>
    /// Add, edit and delete set this to true, and nothing here sets it back, so once true it stays
    /// true for this instance.
    /// </summary>
    public bool HasChanges { get; private set; }

    private readonly ObservableCollection<CategoryItemViewModel> _categories = new();

    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>
    /// Each change is validated against MaxLength and re-evaluates AddCategoryCommand, so the add
    /// button tracks both HasErrors and emptiness.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AddCategoryCommand))]
    [MaxLength(CategoryNameMaxLength, ErrorMessage = "Máximo 30 caracteres")]
    private string newCategoryName = string.Empty;

    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private string emptyListText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListVisible))]
    private object? currentStep;

    public CategoriesDialogViewModel(CrudService crudService, CategoryListQuery categoryListQuery)
    {
        _crudService = crudService;
        _categoryListQuery = categoryListQuery;

        CategoriesCollectionView = CollectionViewSource.GetDefaultView(_categories);
        CategoriesCollectionView.Filter = CategoriesFilter;
    }

    /// <summary>
    /// An empty search matches every row, because Contains with an empty string is true; for
    /// example "Bebidas" matches "BEB".
    /// </summary>
    private bool CategoriesFilter(object obj)
    {
        return obj is CategoryItemViewModel category
            && category.CategoryName.Contains(SearchText, System.StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// The filter is reapplied before the empty text is recomputed, because
    /// CategoriesCollectionView.IsEmpty depends on the filtered result.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        CategoriesCollectionView.Refresh();
        UpdateEmptyListText();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        IsLoading = true;
        var entries = await _categoryListQuery.GetAllAsync();

        // The list is rebuilt from scratch, and each row gets this dialog as its owner so its Edit
        // and Delete commands can switch steps.
        _categories.Clear();
        foreach (var entry in entries)
        {
            _categories.Add(new CategoryItemViewModel(entry, this));
        }

        IsLoading = false;
        UpdateEmptyListText();
    }

    /// <summary>
    /// This separates having no categories at all from a search that hides them all, and it clears
    /// the text when any row is visible.
    /// </summary>
    private void UpdateEmptyListText()
    {
        if (_categories.Count == 0)
        {
            EmptyListText = "Todavía no hay categorías";
            return;
        }

        if (CategoriesCollectionView.IsEmpty)
        {
            EmptyListText = "No se encontraron categorías";
            return;
        }

        EmptyListText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanAddCategory))]
    private async Task AddCategoryAsync()
    {
        // Task.Yield makes the rest of the command run as a continuation instead of synchronously
        // inside the command call.
        await Task.Yield();
        await _crudService.AddItemAsync<Category>(
            new Category { CategoryName = NewCategoryName.Trim() });
        HasChanges = true;
        // The search is cleared so the newly added category is not hidden by an old filter after
        // the reload.
        NewCategoryName = string.Empty;
        SearchText = string.Empty;
        await ReloadAsync();
    }

    private bool CanAddCategory()
    {
        // A name made only of whitespace is rejected here, because MaxLength alone would accept
        // it.
        return !string.IsNullOrWhiteSpace(NewCategoryName) && !HasErrors;
    }

    public void StartEdit(CategoryItemViewModel category)
    {
        CurrentStep = new EditCategoryViewModel(_crudService, this, category);
    }

    public void StartDelete(CategoryItemViewModel category)
    {
        CurrentStep = new DeleteCategoryViewModel(_crudService, this, category);
    }

    public void ShowList()
    {
        CurrentStep = null;
    }

    /// <summary>
    /// The reload finishes before CurrentStep is cleared, so the list is already current when it
    /// becomes visible again.
    /// </summary>
    public async Task ShowListAfterChangeAsync()
    {
        HasChanges = true;
        await ReloadAsync();
        CurrentStep = null;
    }
}
