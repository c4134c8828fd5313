/*
 * Collects the owner's name and PIN on the first-run page. Next is enabled only while Name has
 * non-whitespace text. Clicking it runs PinRules.Validate on the PIN and its repeat, and the next
 * callback runs only when no message comes back. A message stays shown until either PIN field
 * changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Users;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// First time only: who the owner is and the owner's PIN.
/// </summary>
public sealed partial class OwnerDataPage : UsersPage
{
    /// <summary>
    /// Only Name feeds NextCommand's CanExecute, so only its changes re-query it; the PIN fields
    /// are checked on click instead.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private String name = String.Empty;

    [ObservableProperty]
    private String pin = String.Empty;

    [ObservableProperty]
    private String repeatedPin = String.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPinError))]
    private String pinError = String.Empty;

    public override String Title => "Datos del propietario";

    public String Message { get; } =
        "El propietario puede hacer todo, y es el único que agrega cajeros y elige sus permisos.";

    public String InPerson { get; } =
        "Por seguridad, este formulario debe llenarlo solo el propietario, en persona.";

    public Boolean HasPinError => PinError.Length > 0;

    public IRelayCommand CancelCommand { get; }

    public IRelayCommand NextCommand { get; }

    public OwnerDataPage(Action cancelled, Action<OwnerDataPage> next)
    {
        CancelCommand = new RelayCommand(cancelled);
        NextCommand = new RelayCommand(() =>
        {
            // A null result from Validate means the PIN passed; it becomes an empty PinError, so
            // HasPinError turns false.
            PinError = PinRules.Validate(Pin, RepeatedPin, false) ?? String.Empty;
            if (!HasPinError)
            {
                // The page itself is passed on so the callback can read Name and Pin.
                next(this);
            }
        }, () => !String.IsNullOrWhiteSpace(Name));
    }

    // An edit that invalidates a typed repeat fails when the user next clicks.
    partial void OnPinChanged(String value) => PinError = String.Empty;

    /// <summary>
    /// Either PIN field can fix a mismatch, so both clear the old message.
    /// </summary>
    partial void OnRepeatedPinChanged(String value) => PinError = String.Empty;
}
