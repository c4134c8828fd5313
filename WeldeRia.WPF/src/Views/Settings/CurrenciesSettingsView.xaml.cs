using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Currencies settings section.
/// </summary>
public partial class CurrenciesSettingsView : UserControl
{
    public CurrenciesSettingsView()
    {
        InitializeComponent();
    }

    private void AddCurrencyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores cleared selections and any DataContext that is not the currencies ViewModel.
        if (AddCurrencyBox.SelectedItem is not ViewModels.Settings.CurrencyChoice choice
            || DataContext is not ViewModels.Settings.CurrenciesSettingsViewModel viewModel)
        {
            return;
        }

        // Run the add after the selection change has finished.
        AddCurrencyBox.Dispatcher.BeginInvoke(
            () => viewModel.AddCurrencyCommand.Execute(choice),
            DispatcherPriority.Input);
    }

    // Navigation keys on the closed Add Currency combo open its list instead of
    // moving the selection, which would add a currency straight away.
    private void AddCurrencyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With the list open, keys move through it normally and nothing is added until the cashier
        // picks an item.
        if (AddCurrencyBox.IsDropDownOpen)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.PageUp:
            case Key.PageDown:
            case Key.End:
            case Key.Home:
            case Key.Up:
            case Key.Down:
                AddCurrencyBox.IsDropDownOpen = true;
                e.Handled = true;
                break;
        }
    }

    // A row the ViewModel flags as just added is focused on first layout so the
    // cashier can type the conversion rate straight away.
    private void RateBox_Loaded(object sender, RoutedEventArgs e)
    {
        // NeedsFocus is cleared before focusing, so a row reloaded later, for example after
        // scrolling, does not take focus again.
        if (sender is TextBox box
            && box.DataContext is ViewModels.Settings.ExchangeRateRowViewModel row
            && row.NeedsFocus)
        {
            row.NeedsFocus = false;
            box.Focus();
        }
    }
}
