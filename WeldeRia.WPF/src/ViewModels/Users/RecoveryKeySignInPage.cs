/*
 * Takes a typed recovery key and passes this page to the caller's check callback when Continue
 * runs. The callback reports problems by setting Error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.WPF.ViewModels.Settings.Users;

namespace WeldeRia.WPF.ViewModels.Users;

public sealed partial class RecoveryKeySignInPage : UsersPage
{
    private readonly Func<RecoveryKeySignInPage, Task> _check;

    public RecoveryKeySignInPage(Action cancelled, Func<RecoveryKeySignInPage, Task> check)
    {
        _check = check;
        CancelCommand = new RelayCommand(cancelled);
    }

    public override string Title => "Entrar con tu clave de recuperación";

    public string Message { get; } = "Escribe la clave que guardaste al crear tu PIN.";

    /// <summary>
    /// Each change re-evaluates Continue, which stays disabled while the text is empty or only
    /// whitespace.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private string typed = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string error = string.Empty;

    public bool HasError => Error.Length > 0;

    public IRelayCommand CancelCommand { get; }

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private Task Continue() => _check(this);

    private bool CanContinue() => !string.IsNullOrWhiteSpace(Typed);

    /// <summary>
    /// Editing the key clears any shown error, so an old message is not left next to new input.
    /// </summary>
    partial void OnTypedChanged(string value) => Error = string.Empty;
}
