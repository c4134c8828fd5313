/*
 * Code-behind for a PIN entry pad that grabs keyboard focus when loaded, shown or enabled, and
 * forwards typed digits and Back/Delete to the PinEntryViewModel in its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WeldeRia.WPF.Views.Users;

public partial class PinPad : UserControl
{
    public PinPad()
    {
        InitializeComponent();

        IsEnabledChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                TakeKeyboard();
            }
        };
    }

    private ViewModels.Users.PinEntryViewModel? Entry => DataContext as ViewModels.Users.PinEntryViewModel;

    private void PinPad_Loaded(object sender, RoutedEventArgs e) => TakeKeyboard();
    private void PinPad_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            TakeKeyboard();
        }
    }

    private void TakeKeyboard()
    {
        // Queued at Input priority so focus is taken after the triggering event finishes;
        // IsVisible is rechecked because the pad may be hidden by then.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (IsVisible)
            {
                Focus();
                Keyboard.Focus(this);
            }
        });
    }

    /// <summary>
    /// Digits are pressed in order ("1a2" presses 1 then 2); the text is always marked handled,
    /// even without a view model.
    /// </summary>
    private void PinPad_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        foreach (var ch in e.Text)
        {
            if (!char.IsAsciiDigit(ch))
            {
                continue;
            }

            Entry?.PressCommand.Execute(ch.ToString());
        }

        e.Handled = true;
    }

    private void PinPad_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Back or Key.Delete)
        {
            Entry?.EraseCommand.Execute(null);
            e.Handled = true;
        }
    }
}
