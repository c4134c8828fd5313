/*
 * Collects a new PIN and its repetition. Next hands the whole page to the caller's callback, which
 * reads both fields, decides whether they are valid and can report a problem through PinError.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.WPF.ViewModels.Settings.Users;

namespace WeldeRia.WPF.ViewModels.Users;

public sealed partial class NewPinPage(Action cancelled, Func<NewPinPage, Task> next) : UsersPage
{
    public const string Danger = "Tu clave de recuperación anterior deja de servir. A continuación se crea una nueva.";

    public override string Title => "Crea tu PIN nuevo";

    [ObservableProperty]
    private string pin = string.Empty;

    [ObservableProperty]
    private string repeatedPin = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPinError))]
    private string pinError = string.Empty;

    /// <summary>
    /// Becomes true once the callback stores any nonempty message.
    /// </summary>
    public bool HasPinError => PinError.Length > 0;

    public IRelayCommand CancelCommand { get; } = new RelayCommand(cancelled);

    [RelayCommand]
    private Task Next() => next(this);

    /// <summary>
    /// Editing either field clears the last error, which also hides it through HasPinError.
    /// </summary>
    partial void OnPinChanged(string value) => PinError = string.Empty;

    partial void OnRepeatedPinChanged(string value) => PinError = string.Empty;
}
