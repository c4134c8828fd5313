using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WeldeRia.WPF.Views.Sale;

public partial class ChangePriceDialog : UserControl
{
    public ChangePriceDialog()
    {
        InitializeComponent();
        // Deferring to Input priority lets the dialog finish loading and showing before focus is
        // set, so the focus request is not lost on a control that is not yet ready.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Land the cursor straight in the box with its content
            // selected — the cashier is about to type a fresh price,
            // so they shouldn't have to click before typing.
            PriceField.Focus();
            Keyboard.Focus(PriceField);
            PriceField.SelectAll();
        }), DispatcherPriority.Input);
    }
}
