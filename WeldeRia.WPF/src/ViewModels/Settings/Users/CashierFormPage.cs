/*
 * Backs a form that adds or edits a cashier: a name, an optional PIN and permission checkboxes
 * built from the catalog. The caller supplies delegates to generate a PIN, to cancel and to save.
 * Saving hands the whole page back, so the caller reads Name, Pin and Permissions itself. Editing
 * a field clears its error, and Save stays disabled while the name is blank.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Users;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

public sealed partial class CashierFormPage : UsersPage
{
    public override string Title
    {
        get
        {
            if (!this.IsEditing)
            {
                return "Agregar cajero";
            }
            return "Editar cajero";
        }
    }

    public int? CashierId { get; }

    /// <summary>True when the form edits an existing cashier rather than adding one.</summary>
    public bool IsEditing => this.CashierId.HasValue;
    public bool HasNameError => this.NameError.Length > 0;
    public bool HasPinError => this.PinError.Length > 0;

    /// <summary>
    /// Raising SaveCommand's CanExecuteChanged on each edit is what re-enables Save once the name
    /// stops being blank.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNameError))]
    private string nameError = string.Empty;

    /// <summary>
    /// The constructor sets this only for a new cashier; an existing cashier's PIN field stays
    /// hidden until ChangePin runs.
    /// </summary>
    [ObservableProperty]
    private bool isPinShown;

    [ObservableProperty]
    private bool isPinRevealed;

    [ObservableProperty]
    private string pin = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPinError))]
    private string pinError = string.Empty;

    public IReadOnlyList<PermissionChoiceGroup> Groups { get; }
    /// <summary>
    /// Holds the same group objects as Groups, so a choice toggled in either one is the same
    /// choice.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<PermissionChoiceGroup>> GroupColumns { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand GenerateCommand { get; }

    public string PermissionsIntro { get; } = "Todos pueden vender y cobrar. Además, este cajero puede:";

    private readonly Func<CashierFormPage, Task> _save;

    public CashierFormPage(
        int? cashierId,
        string name,
        UserPermissions permissions,
        Func<Task<string?>> generate,
        Action cancelled,
        Func<CashierFormPage, Task> save)
    {
        this.CashierId = cashierId;
        this.name = name;
        this.IsPinShown = !cashierId.HasValue;
        this._save = save;

        // Each choice starts checked when the given permissions contain its flag, so an edited
        // cashier shows its current rights.
        this.Groups = UserPermissionCatalog.Groups
                                           .Select(group => new PermissionChoiceGroup(group.Title,
                                                                                      [.. group.Options.Select(option => new PermissionChoice(option, permissions.HasFlag(option.Permission)))]))
                                           .ToList();
        this.GroupColumns = Balance(this.Groups, 2);

        this.CancelCommand = new RelayCommand(cancelled);
        this.GenerateCommand = new AsyncRelayCommand(async () =>
        {
            // A null result leaves the PIN untouched. Otherwise, setting Pin also clears PinError
            // through OnPinChanged, and the PIN is revealed so it can be read.
            var pin = await generate();
            if (pin is not null)
            {
                this.Pin = pin;
                this.IsPinRevealed = true;
            }
        });
    }

    /// <summary>
    /// Each group goes to the currently shortest column, and ties go to the leftmost. A group
    /// counts as its choices plus one title row. With groups of 3, 1 and 2 choices and two columns,
    /// heights go [4,0], then [4,2], then [4,5].
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<PermissionChoiceGroup>> Balance(IReadOnlyList<PermissionChoiceGroup> groups, int columns)
    {
        var result = Enumerable.Range(0, columns).Select(_ => new List<PermissionChoiceGroup>()).ToList();
        var heights = new int[columns];
        foreach (var group in groups)
        {
            var column = Array.IndexOf(heights, heights.Min());
            result[column].Add(group);
            heights[column] += group.Choices.Count + 1;
        }
        return result;
    }

    /// <summary>
    /// Recomputed on each read by OR-ing the flags of the checked choices; with nothing checked it
    /// is None.
    /// </summary>
    public UserPermissions Permissions => this.Groups
                                              .SelectMany(group => group.Choices)
                                              .Where(choice => choice.IsChecked)
                                              .Aggregate(UserPermissions.None, (all, choice) => all | choice.Option.Permission);

    [RelayCommand]
    private void ChangePin()
    {
        this.IsPinShown = true;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task Save() => this._save(this);
    private bool CanSave() => !string.IsNullOrWhiteSpace(this.Name);

    partial void OnNameChanged(string value)
    {
        this.NameError = string.Empty;
    }

    partial void OnPinChanged(string value)
    {
        this.PinError = string.Empty;
    }
}
