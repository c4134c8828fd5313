/*
 * Shows dialogs in the RootDialog host. Each view is built with new() and gets its view model from
 * the application's service provider. Each method completes when the dialog closes and discards
 * the dialog's result.
 */
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using WeldeRia.WPF.ViewModels.License;
using WeldeRia.WPF.Views.License;

namespace WeldeRia.WPF.Services;

public class DialogService
{
    public async Task ShowTopDialogAsync<TView, TViewModel>()
        where TView : UserControl, new()
        where TViewModel : class
    {
        var dialog = new TView();
        var viewModel = App.AppHost.Services.GetRequiredService<TViewModel>();
        dialog.DataContext = viewModel;

        await DialogHost.Show(dialog, "RootDialog");
    }

    public async Task ShowFunctionProLockedDialog()
    {
        var dialog = new FunctionProLockedDialog();
        var viewModel = App.AppHost.Services.GetRequiredService<FunctionProLockedDialogViewModel>();
        dialog.DataContext = viewModel;

        await DialogHost.Show(dialog, "RootDialog");
    }

}
