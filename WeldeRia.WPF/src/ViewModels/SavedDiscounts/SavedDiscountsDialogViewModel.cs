using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Discounts;

namespace WeldeRia.WPF.ViewModels.SavedDiscounts;

/// <summary>
/// The dialog listing every saved discount, with add / edit / delete. The list is
/// read when the dialog loads and again after each change made here.
///
/// A discount is either a percentage or a fixed amount, chosen by
/// <see cref="IsPercentage"/> / <see cref="IsAmount"/>.
/// </summary>
public partial class SavedDiscountsDialogViewModel : ObservableObject
{
    private const int MaxNameLength = 30;
    private const decimal MinPercentage = 0.01m;
    private const decimal MaxPercentage = 100m;

    private readonly SavedDiscountQuery _query;

    public SavedDiscountsDialogViewModel(SavedDiscountQuery query)
    {
        _query = query;
    }

    /// <summary>
    /// The list itself.
    /// </summary>
    public ObservableCollection<SavedDiscountRow> Discounts { get; } = [];

    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private string emptyListText = string.Empty;

    // ------------------------------------------------------------- the form

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isPercentage = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isAmount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private decimal? percentage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private decimal amount;

    /// <summary>
    /// Set, not null, when the form is editing rather than adding: Save updates this
    /// row instead of adding one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    [NotifyPropertyChangedFor(nameof(FormTitle))]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    private SavedDiscountRow? editing;

    /// <summary>
    /// The name that Save found already taken by another discount; cleared once the
    /// typed name no longer matches it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    private string takenName = string.Empty;

    public bool IsEditing => Editing is not null;

    public string FormTitle =>
        Editing is null ? "Nuevo descuento" : $"Editar \"{Editing.Name}\"";

    public string SaveLabel => Editing is null ? "Agregar" : "Guardar";

    /// <summary>
    /// The figure typed – the percentage or the amount – or null when nothing usable
    /// is there to read.
    /// </summary>
    private decimal? TypedValue => IsPercentage
        ? Percentage
        : Amount > 0 ? Amount : null;

    /// <summary>
    /// What the form objects to. Empty when it does not.
    /// </summary>
    public string Problem
    {
        get
        {
            string trimmed = Name.Trim();
            if (trimmed.Length > MaxNameLength)
                return $"El nombre puede tener hasta {MaxNameLength} caracteres";
            // TakenName is compared case-insensitively in the current culture, the same way
            // OnNameChanged clears it, so "Promo" and "PROMO" count as the same taken name.
            if (TakenName.Length > 0
                && string.Equals(TakenName, trimmed, StringComparison.CurrentCultureIgnoreCase))
                return $"Ya hay un descuento llamado \"{trimmed}\"";

            // A null figure is not a problem in itself: Problem stays empty while CanSave still
            // keeps Save off until a figure is typed.
            decimal? typed = TypedValue;
            if (typed is null)
                return string.Empty;   // nothing typed yet; Save stays off

            // Only percentages have a range. An amount needs no check here because TypedValue
            // already turns zero or negative amounts into null.
            if (IsPercentage && (typed < MinPercentage || typed > MaxPercentage))
                return "El porcentaje va de 0.01 a 100";

            return string.Empty;
        }
    }

    public bool HasProblem => Problem.Length > 0;

    /// <summary>
    /// Drops the taken-name complaint once the name no longer matches it.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        string trimmed = value.Trim();
        if (TakenName.Length > 0
            && !string.Equals(TakenName, trimmed, StringComparison.CurrentCultureIgnoreCase))
            TakenName = string.Empty;
    }

    // ------------------------------------------------------------ load / save

    [RelayCommand]
    private async Task LoadAsync()
    {
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        IsLoading = true;

        // Rows are built from fresh query results each time, so a row object from an earlier load
        // is not the same instance after a reload; the edit check compares by Id.
        List<SavedDiscount> all = await _query.GetAllAsync();

        Discounts.Clear();
        foreach (SavedDiscount discount in all)
            Discounts.Add(new SavedDiscountRow(discount, this));

        IsLoading = false;
        // The empty-list text is set only after loading finishes, so it does not show while the
        // list is being read.
        EmptyListText = Discounts.Count == 0
            ? "Todavía no hay descuentos guardados"
            : string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Lets the command start and return before the name check runs; the CanExecute state is
        // already settled when the query is awaited.
        await Task.Yield();
        string trimmed = Name.Trim();

        // Passing the edited row's id means a discount keeps its own name without being reported
        // as a duplicate. When the name is taken, only TakenName is set, so Problem shows the
        // complaint and the typed values stay in the form.
        if (await _query.NameIsTakenAsync(trimmed, Editing?.Id))
        {
            TakenName = trimmed;
            return;
        }

        SavedDiscountKind kind = IsPercentage
            ? SavedDiscountKind.Percentage
            : SavedDiscountKind.Amount;

        // TypedValue is not null here because CanSave requires it, so the null-forgiving reads
        // hold as long as SaveCommand is only run through its CanExecute.
        if (Editing is not null)
            await _query.UpdateAsync(Editing.Id, trimmed, kind, TypedValue!.Value);
        else
            await _query.AddAsync(trimmed, kind, TypedValue!.Value);

        // The form is cleared before reloading, so the rebuilt list never shows a row still marked
        // as being edited.
        ClearForm();
        await ReloadAsync();
    }

    private bool CanSave() => Name.Trim().Length > 0 && TypedValue is not null && !HasProblem;

    // --------------------------------------------------------- edit / delete

    public void StartEdit(SavedDiscountRow row)
    {
        // Starting an edit drops any pending delete question, so the two are never shown together.
        PendingDelete = null;       // any pending delete question is dropped
        Editing = row;
        TakenName = string.Empty;
        SaveCommand.NotifyCanExecuteChanged();
        Name = row.Name;
        // IsAmount is set from IsPercentage so that exactly one kind is chosen. The unused field
        // is reset, to null or 0, so TypedValue reads only the figure of the chosen kind.
        IsPercentage = row.Kind == SavedDiscountKind.Percentage;
        IsAmount = !IsPercentage;
        Percentage = IsPercentage ? row.Value : null;
        Amount = IsPercentage ? 0 : row.Value;
    }

    public void StartDelete(SavedDiscountRow row)
    {
        PendingDelete = row;
    }

    public bool IsAskingToDelete => PendingDelete is not null;

    public string DeleteQuestion => PendingDelete is null
        ? string.Empty
        : $"¿Eliminar \"{PendingDelete.Name}\"? Las ventas en que se usó lo conservan.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAskingToDelete))]
    [NotifyPropertyChangedFor(nameof(DeleteQuestion))]
    private SavedDiscountRow? pendingDelete;

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        await Task.Yield();

        // The row is copied and PendingDelete is cleared before the delete is awaited, so the
        // question closes and a second run finds null and returns.
        SavedDiscountRow? row = PendingDelete;
        if (row is null)
            return;

        PendingDelete = null;
        await _query.DeleteAsync(row.Id);

        // If the deleted discount was the one open in the form, the form is cleared so Save cannot
        // update a row that no longer exists.
        if (Editing?.Id == row.Id)
            ClearForm();

        await ReloadAsync();
    }

    // -------------------------------------------------------------- cancel

    [RelayCommand]
    private void CancelEdit() => ClearForm();

    [RelayCommand]
    private void CancelDelete() => PendingDelete = null;

    private void ClearForm()
    {
        Editing = null;
        TakenName = string.Empty;
        Name = string.Empty;
        IsPercentage = true;
        IsAmount = false;
        Percentage = null;
        Amount = 0;
    }
}
