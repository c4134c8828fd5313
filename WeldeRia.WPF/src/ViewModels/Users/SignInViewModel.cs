using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Services.Licensing;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.License;
using WeldeRia.WPF.ViewModels.Settings.Users;
using WeldeRia.WPF.Views.License;

namespace WeldeRia.WPF.ViewModels.Users;

/// <summary>
/// The first screen of every day: the cashier signs in here with the PIN, and the owner gets, from
/// here only, to the three doors that answer "I forgot my PIN".
/// </summary>
public partial class SignInViewModel : ObservableObject
{
    /// <summary>The dialog host sign-in opens its dialogs in.</summary>
    public const string DialogIdentifier = "SignInDialog";

    private readonly UserSessionStore _session;
    private readonly SettingsStore _settingsStore;
    private readonly UserQuery _users;
    private readonly LicenseStore _licenseStore;
    private readonly RescueRequestStore _rescue;
    private readonly ILogger<SignInViewModel> _logger;

    /// <summary>
    /// The page the owner is on while choosing a new PIN: going back from the key page finds what
    /// was written.
    /// </summary>
    private NewPinPage? _newPin;

    /// <summary>The recovery key page, kept while the owner confirms the key.</summary>
    private RecoveryKeyPage? _keyPage;

    /// <summary>How the way in was proven, for the log.</summary>
    private string _route = string.Empty;

    /// <summary>How the daily sign-in reads on the door and on the title bar.</summary>
    public string BusinessName { get; }

    /// <summary>The page shown over the keypad, if any.</summary>
    [ObservableProperty]
    private UsersPage? page;

    /// <summary>The four-digit dots and the keypad.</summary>
    public PinEntryViewModel Pin { get; }

    public SignInViewModel(UserSessionStore session, SettingsStore settingsStore, UserQuery users,
        LicenseStore licenseStore, RescueRequestStore rescue, ILogger<SignInViewModel> logger)
    {
        _session = session;
        _settingsStore = settingsStore;
        _users = users;
        _licenseStore = licenseStore;
        _rescue = rescue;
        _logger = logger;

        BusinessName = string.IsNullOrWhiteSpace(settingsStore.BusinessName)
            ? "WeldeRia" : settingsStore.BusinessName.Trim();
        Pin = new PinEntryViewModel(SubmitAsync);

        // A licence that arrives while the offers are shown may let the owner ask the support.
        _licenseStore.LicenseChanged += () =>
        {
            if (Page is ForgotPinPage forgot)
            {
                forgot.CanAskSupport = CanAskSupport;
            }
        };
    }

    /// <summary>Only a purchased licence lets the owner ask the support for a rescue code.</summary>
    private bool CanAskSupport => _licenseStore.LicenseId is not null;

    /// <summary>Puts the screen back: the keypad again, and the wait still in force, if there is one.</summary>
    public void Prepare()
    {
        // Passing null closes the current page, which stops its timers, before the keypad shows
        // again.
        ShowPage(null);
        _newPin = null;
        _keyPage?.Close();
        _keyPage = null;

        Pin.Clear();
        Pin.Error = string.Empty;

        // A wait still running is shown again; one that is over brings the keypad back on with
        // no message.
        Pin.ShowWait(() => _session.WaitLeft);
    }

    /// <summary>
    /// Checks the fourth digit and shows the outcome: the mistakes, and the wait once there have
    /// been too many. A PIN that does open it is the store's to answer with.
    /// </summary>
    private async Task SubmitAsync(string pin)
    {
        var check = await _session.SignInAsync(pin);
        Pin.Show(check, () => _session.WaitLeft);
    }

    /// <summary>
    /// Shows the next page, closing the one being left unless it is the key page, which is kept
    /// while the owner confirms it.
    /// </summary>
    private void ShowPage(UsersPage? next)
    {
        // The key page is left open while the confirmation is shown, so that going back returns to
        // the same key and its Next state.
        if (Page is not null && Page != next && Page != _keyPage)
        {
            Page.Close();
        }

        // A key page always opens with the key hidden.
        if (next is RecoveryKeyPage key)
        {
            key.IsKeyShown = false;
        }

        Page = next;
    }

    // ---- the doors, and the second factors behind them ----

    /// <summary>"Olvidaste tu PIN?": the offers, on top of the keypad still being on the screen.</summary>
    [RelayCommand]
    private void ForgotPin()
    {
        // The wait's timer stops while the offers cover the keypad; Prepare starts it again if the
        // wait is still in force.
        Pin.Stop();
        ShowPage(new ForgotPinPage(CanAskSupport, UseKey, AskSupportAsync, ActivateProAsync, Prepare));
    }

    /// <summary>"Usar mi clave de recuperación": the key where the PIN was, with the same Back.</summary>
    private void UseKey()
    {
        ShowPage(new RecoveryKeySignInPage(Prepare, CheckKeyAsync));
    }

    /// <summary>The key exactly as its printout has it; the page only stays on a wrong one.</summary>
    private async Task CheckKeyAsync(RecoveryKeySignInPage keyPage)
    {
        if (!await _users.RecoveryKeyMatchesAsync(keyPage.Typed))
        {
            keyPage.Error = "Clave incorrecta.";
            return;
        }

        _route = "recovery key";
        ShowNewPin();
    }

    /// <summary>Opens the dialog that activates the paid edition.</summary>
    private async Task ActivateProAsync()
    {
        await DialogHost.Show(new ActivateProDialog
            {
                DataContext = App.AppHost.Services.GetRequiredService<ActivateProDialogViewModel>()
            },
            DialogIdentifier);
    }

    /// <summary>
    /// Makes the rescue request, or takes the one already in flight, and shows only what the owner
    /// may say to the support: the sentence, the number, and the code the answer brings.
    /// </summary>
    private async Task AskSupportAsync()
    {
        // Without a licence there is no request to make, so the support door does nothing.
        if (_licenseStore.LicenseId is not { } licenseId)
        {
            return;
        }

        var fingerprint = MachineFingerprint.Current;
        var pending = _rescue.Read();

        // A request made for another licence or another machine is replaced.
        if (pending is null || pending.Request.LicenseId != licenseId ||
            pending.Request.Fingerprint != fingerprint)
        {
            try
            {
                var snapshot = await _users.GetAsync();
                var request = RescueRequest.Create(DateTime.UtcNow, licenseId, fingerprint,
                    _settingsStore.BusinessName, snapshot.Access?.RecoveryWhatsApp);
                pending = new PendingRescue(request, request.Seal(RescueKeys.Current));
                _rescue.Save(pending);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Making the rescue request failed");
                MessageBox.Show(
                    "No se pudo crear el pedido de recuperación.\n\nDetalle: " + e.Message,
                    "Ayuda del soporte", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        ShowPage(new SupportHelpPage(pending, Prepare, helpPage =>
        {
            // The code is checked against the kept request and the fingerprint read now, so a code
            // for another machine fails here.
            if (!RescueAccessCode.Verify(helpPage.Code, pending.Request, fingerprint, RescueKeys.Current))
            {
                // The page stays, so the owner can try the code again.
                helpPage.Error = "Código de acceso incorrecto.";
                return Task.CompletedTask;
            }

            _route = "support's access code";
            ShowNewPin();
            return Task.CompletedTask;
        }));
    }

    /// <summary>Lets the owner choose a new PIN, then shows a fresh recovery key.</summary>
    private void ShowNewPin()
    {
        _newPin = new NewPinPage(Prepare, async newPin =>
        {
            var snapshot = await _users.GetAsync();
            // The taken check only runs on a well-formed PIN; the owner's own id is passed so the
            // owner's current PIN does not count as taken.
            var taken = PinRules.IsWellFormed(newPin.Pin) &&
                        await _users.IsPinTakenAsync(newPin.Pin, snapshot.Owner?.Id);
            newPin.PinError = PinRules.Validate(newPin.Pin, newPin.RepeatedPin, taken) ?? string.Empty;

            if (!newPin.HasPinError)
            {
                ShowKeyPage(RecoveryKey.Generate());
            }
        });
        ShowPage(_newPin);
    }

    /// <summary>
    /// The key, then its confirmation; going back leads to the new PIN, where both are still
    /// there. A regenerated key closes the page that is being replaced.
    /// </summary>
    private void ShowKeyPage(string key)
    {
        // A key generated again replaces the old page, which is closed first so its timer does not
        // keep running.
        _keyPage?.Close();
        _keyPage = new RecoveryKeyPage(key, () => ShowPage(_newPin),
            () => ShowPage(new ConfirmKeyPage(key, ShowKeyAgain, () => CompleteAsync(key))));

        ShowPage(_keyPage);
        _keyPage.Next.Start();
    }

    /// <summary>
    /// "El número no coincide" lands on the key page again, where its Next is back off until the
    /// owner has seen the key once more: there is no other way to read it.
    /// </summary>
    private void ShowKeyAgain()
    {
        // Skip turns Next off again, so the owner must look at the key once more before confirming
        // it.
        _keyPage!.Next.Skip();
        ShowPage(_keyPage);
    }

    /// <summary>
    /// Saves the owner's new PIN and key, removes the rescue request, and signs the owner in.
    /// </summary>
    private async Task CompleteAsync(string key)
    {
        User owner;
        try
        {
            // The PIN saved is the one on the kept new-PIN page, which is set before any key page
            // can be reached.
            owner = await _users.ResetOwnerAccessAsync(_newPin!.Pin, key, DateTime.UtcNow);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Saving the owner's new PIN and key failed");
            MessageBox.Show(
                "No se pudo guardar el cambio.\n\nDetalle: " + e.Message,
                "Usuarios", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _logger.LogInformation("The owner chose a new PIN and recovery key after the {Route}", _route);

        // The request has been answered: the next one starts afresh.
        _rescue.Delete();

        // The screen is reset before the session changes, so no recovery page remains behind the
        // signed-in owner.
        Prepare();
        _session.SignInRecoveredOwner(owner);
    }
}
