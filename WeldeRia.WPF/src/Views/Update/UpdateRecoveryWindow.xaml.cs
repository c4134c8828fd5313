/*
 * Window that binds to the supplied view model and closes when it raises CloseRequested.
 */
using System.Windows;

namespace WeldeRia.WPF.Views.Update;

public partial class UpdateRecoveryWindow : Window
{
    public UpdateRecoveryWindow(ViewModels.Update.UpdateRecoveryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += Close;
    }
}
