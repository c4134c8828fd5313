/*
 * Checks that the typed text matches the recovery key. Both sides go through
 * RecoveryKey.Normalize, so only their normalized forms must agree. Confirm is enabled only while
 * the input has non-whitespace text. A mismatch sets Error, and a match awaits the caller's
 * confirmed callback.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Users;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// "Type the key to continue" — the check that the owner wrote the key down.
/// </summary>
public sealed partial class ConfirmKeyPage : UsersPage
{
    private readonly String _key;
    private readonly Func<Task> _confirmed;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private String typed = String.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private String error = String.Empty;

    public override String Title => "Confirma tu clave";

    public String Message { get; } =
        "Escribe la clave que guardaste para comprobar que está completa.";

    public Boolean HasError => Error.Length > 0;

    public IRelayCommand ShowKeyAgainCommand { get; }

    public ConfirmKeyPage(String key, Action showKeyAgain, Func<Task> confirmed)
    {
        _key = key;
        _confirmed = confirmed;
        ShowKeyAgainCommand = new RelayCommand(showKeyAgain);
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task Confirm()
    {
        // The stored key is normalized the same way as the input, so a difference that Normalize
        // removes does not count as wrong.
        if (RecoveryKey.Normalize(Typed) != RecoveryKey.Normalize(_key))
        {
            Error = "Clave incorrecta.";
            return;
        }

        // Error is not touched on success; what happens next is left to the callback.
        await _confirmed();
    }

    private Boolean CanConfirm() => !String.IsNullOrWhiteSpace(Typed);

    // Typing again after an error means it may be right now.
    partial void OnTypedChanged(String value) => Error = String.Empty;
}
