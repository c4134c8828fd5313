/*
 * Drives the Pro activation dialog. The typed entry is classified by ActivationInput.Read, and its
 * kind decides the path: an activation key is redeemed online through LicenseActivationService, a
 * license token goes straight to LicenseStore.Activate, and anything else is rejected. Both
 * accepted paths end in Announce. Announce either raises ActivationSucceeded or shows a warning
 * box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using WeldeRia.Domain.Licensing;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Licensing;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.License;

public partial class ActivateProDialogViewModel : ObservableObject
{
    private readonly LicenseStore _licenseStore;
    private readonly LicenseActivationService _activation;

    [ObservableProperty]
    private string _licenseEntry = string.Empty;

    [ObservableProperty]
    private bool _isActivating;

    /// <summary>
    /// Only Announce sets this, and only to true on a Valid license; nothing in this class resets
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool _activationSucceeded;

    /// <summary>
    /// Evaluated once, when the view model is created.
    /// </summary>
    public ProOfferView Offer { get; } = ProOfferView.Now();

    public ActivateProDialogViewModel(LicenseStore licenseStore, LicenseActivationService activation)
    {
        _licenseStore = licenseStore;
        _activation = activation;
    }

    [RelayCommand]
    private void OpenWaMe() => ProPurchase.OpenWhatsApp();

    // The entry is either an activation key, redeemed online, or a local activation code, applied
    // without I/O; anything else is rejected with a single message.
    [RelayCommand]
    private async Task ValidateLicence(CancellationToken cancellationToken)
    {
        // Yields first, so the generated async command returns to its caller before the entry is
        // parsed.
        await Task.Yield();

        var input = ActivationInput.Read(LicenseEntry);

        switch (input.Kind)
        {
            case ActivationInputKind.ActivationKey:
                await RedeemAsync(input.Value, cancellationToken).ConfigureAwait(true);
                break;

            case ActivationInputKind.LicenseToken:
                Announce(_licenseStore.Activate(input.Value));
                break;

            default:
                Show("La clave de licencia ingresada no es válida.", MessageBoxImage.Information);
                break;
        }
    }

    private async Task RedeemAsync(string activationKey, CancellationToken cancellationToken)
    {
        // Set before the request and cleared in finally, so a thrown or cancelled request does not
        // leave the flag stuck on.
        IsActivating = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, which the property setters
            // and MessageBox calls below run on. A null app version is sent as "unknown".
            ActivationResponse response = await _activation.RedeemAsync(
                activationKey,
                MachineFingerprint.Current,
                CurrentAppVersion.Version ?? "unknown",
                cancellationToken).ConfigureAwait(true);

            // An Activated outcome with no token is still a failure: there is nothing to hand to the
            // license store.
            if (response.Outcome != ActivationOutcome.Activated || response.Token is null)
            {
                Show(LicenseActivationMessages.For(response.Outcome, response.Detail), MessageBoxImage.Warning);
                return;
            }

            Announce(_licenseStore.Activate(response.Token));
        }
        finally
        {
            IsActivating = false;
        }
    }

    /// <summary>
    /// Any outcome other than Valid is turned into text by LicenseActivationMessages.For and shown
    /// as a warning.
    /// </summary>
    private void Announce(LicenseVerificationOutcome outcome)
    {
        if (outcome == LicenseVerificationOutcome.Valid)
        {
            ActivationSucceeded = true;
            return;
        }

        Show(LicenseActivationMessages.For(outcome), MessageBoxImage.Warning);
    }

    /// <summary>
    /// The MessageBoxResult is discarded because OK is the only button.
    /// </summary>
    private static void Show(string message, MessageBoxImage icon) =>
        _ = MessageBox.Show(message, "Activar WeldeRia Pro", MessageBoxButton.OK, icon);
}
