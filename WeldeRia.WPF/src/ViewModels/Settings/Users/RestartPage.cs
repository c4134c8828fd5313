/*
 * Shows a fixed notice that the app will restart and ask for the PIN on opening; RestartCommand
 * runs the caller's restart action.
 */
using CommunityToolkit.Mvvm.Input;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

public sealed class RestartPage : UsersPage
{
    public override string Title => "La aplicación se reiniciará";
    public string Message { get; } = "Desde ahora se pide el PIN al abrirla.";
    public IRelayCommand RestartCommand { get; }

    public RestartPage(Action restart)
    {
        this.RestartCommand = new RelayCommand(restart);
    }
}
