/*
 * Backs the forgotten-PIN screen. It exposes fixed help texts as constants and wraps the four
 * callbacks given by the caller into commands, so each option only runs what the creator passed
 * in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.WPF.ViewModels.Settings.Users;

namespace WeldeRia.WPF.ViewModels.Users;

public sealed partial class ForgotPinPage : UsersPage
{
    public const string CashierHint = "Si eres cajero, pídele al propietario que te asigne uno nuevo.";

    public const string OwnerHeading = "Si eres el propietario:";

    public const string SupportNeedsPro = "La ayuda del soporte es solo con licencia Pro comprada.";

    public const string CashiersStillSignIn = "Los cajeros pueden seguir entrando con su PIN.";

    public ForgotPinPage(
        bool canAskSupport, Action useKey, Func<Task> askSupport, Func<Task> activatePro, Action cancelled)
    {
        CanAskSupport = canAskSupport;
        UseKeyCommand = new RelayCommand(useKey);
        // Support and Pro use asynchronous commands, so the command stays busy until the awaited
        // callback finishes.
        AskSupportCommand = new AsyncRelayCommand(askSupport);
        ActivateProCommand = new AsyncRelayCommand(activatePro);
        CancelCommand = new RelayCommand(cancelled);
    }

    /// <summary>
    /// Observable, so the support option can be shown or hidden after construction; it starts from
    /// the constructor's value.
    /// </summary>
    [ObservableProperty]
    private bool canAskSupport;

    public override string Title => "¿Olvidaste tu PIN?";

    public IRelayCommand UseKeyCommand { get; }

    public IAsyncRelayCommand AskSupportCommand { get; }

    public IAsyncRelayCommand ActivateProCommand { get; }

    public IRelayCommand CancelCommand { get; }
}
