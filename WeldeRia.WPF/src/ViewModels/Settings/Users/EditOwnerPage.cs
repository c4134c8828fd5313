/*
 * Backs a form where the owner edits their own name, PIN and recovery WhatsApp number, then hands
 * the whole page to the caller's save delegate. The PIN fields start hidden until ChangePin shows
 * them. Editing a field clears its error, and Save stays disabled while the name is blank.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

public sealed partial class EditOwnerPage : UsersPage
{
    private readonly Func<EditOwnerPage, Task> _save;

    public override string Title => "Editar mis datos";
    public bool HasNameError => this.NameError.Length > 0;
    public bool HasPinError => this.PinError.Length > 0;
    public string RecoveryWhatsAppHelp { get; }
    public IRelayCommand CancelCommand { get; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNameError))]
    private string nameError = string.Empty;

    [ObservableProperty]
    private bool isPinShown;

    [ObservableProperty]
    private string newPin = string.Empty;

    [ObservableProperty]
    private string repeatedPin = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPinError))]
    private string pinError = string.Empty;

    [ObservableProperty]
    private string recoveryWhatsApp;

    public EditOwnerPage(string name, string recoveryWhatsApp, bool licencePurchased, Action cancelled, Func<EditOwnerPage, Task> save)
    {
        this.name = name;
        // A null number becomes empty text so the field always holds a string.
        this.recoveryWhatsApp = recoveryWhatsApp ?? string.Empty;
        this._save = save;
        this.CancelCommand = new RelayCommand(cancelled);
        // The second sentence changes tense depending on whether a licence has already been
        // bought.
        this.RecoveryWhatsAppHelp = "Desde este número pides ayuda al soporte si olvidas tu PIN y pierdes tu clave de recuperación. " +
                                    (licencePurchased
                                         ? "Si lo dejas vacío, se usa el número de WhatsApp con el que compraste la licencia."
                                         : "Si lo dejas vacío, se usará el número de WhatsApp con el que compres la licencia.");
    }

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

    /// <summary>
    /// A change to either PIN field clears the shared PinError, since one message covers both
    /// fields.
    /// </summary>
    partial void OnNewPinChanged(string value)
    {
        this.PinError = string.Empty;
    }

    partial void OnRepeatedPinChanged(string value)
    {
        this.PinError = string.Empty;
    }
}
