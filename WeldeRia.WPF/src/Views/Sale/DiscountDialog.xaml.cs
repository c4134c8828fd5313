using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WeldeRia.WPF.Views.Sale;

public partial class DiscountDialog : UserControl
{
    public DiscountDialog()
    {
        InitializeComponent();
        // Runs after loading so the visible field exists and can take focus and selection.
        Loaded += (_, _) => Dispatcher.BeginInvoke(FocusField, DispatcherPriority.Input);
    }

    // A mouse click on one of the discount kinds moves keyboard focus away from the
    // numeric entry. Catching PreviewMouseLeftButtonUp on each wrapper panel and
    // dispatching the refocus to run after the click pulls the caret back into the
    // visible field — no second click needed before the cashier can type the figure.
    private void Kinds_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        => Dispatcher.BeginInvoke(FocusField, DispatcherPriority.Input);

    private void FocusField()
    {
        // Falls back to MoneyField whenever PercentageField is hidden, including before layout has
        // made either of them visible.
        var field = PercentageField.IsVisible ? PercentageField : MoneyField;
        // Focus() and Keyboard.Focus() are both called, as in ChangePriceDialog, so the field gets
        // logical and keyboard focus before its text is selected.
        field.Focus();
        Keyboard.Focus(field);
        field.SelectAll();
    }
}
