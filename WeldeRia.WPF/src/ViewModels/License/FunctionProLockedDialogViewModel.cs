/*
 * Backs the locked-function dialog with the Pro offer, captured at construction, and a command
 * that calls ProPurchase.OpenWhatsApp.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.License;

public partial class FunctionProLockedDialogViewModel : ObservableObject
{
    public ProOfferView Offer { get; } = ProOfferView.Now();

    [RelayCommand]
    private void OpenWaMe() => ProPurchase.OpenWhatsApp();
}
