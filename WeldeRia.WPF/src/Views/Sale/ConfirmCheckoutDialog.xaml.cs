using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WeldeRia.WPF.ViewModels.Sale;

namespace WeldeRia.WPF.Views.Sale;

public partial class ConfirmCheckoutDialog : UserControl
{
    public ConfirmCheckoutDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Null whenever the DataContext is missing or of another type, so every handler below treats
    /// null as "nothing to do".
    /// </summary>
    private ConfirmCheckoutDialogViewModel? ViewModel => DataContext as ConfirmCheckoutDialogViewModel;

    /// <summary>
    /// Unhooks the old view model before hooking the new one, so a replaced view model no longer
    /// moves focus in this dialog.
    /// </summary>
    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ConfirmCheckoutDialogViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
        if (e.NewValue is ConfirmCheckoutDialogViewModel newViewModel)
        {
            newViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Once IsChangeShown flips on, the focus has to travel to the
        // "New Sale" button for the "Enter → new sale" flow to
        // trigger. The Focus() call is deferred to Input priority so
        // it runs after the change notification has been handled.
        if (e.PropertyName == nameof(ConfirmCheckoutDialogViewModel.IsChangeShown)
            && ViewModel?.IsChangeShown == true)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (System.Func<bool>)(() => NewSaleButton.Focus()));
        }
    }

    /// <summary>
    /// Only while the change panel is shown; before that, typed text reaches the payment fields
    /// normally.
    /// </summary>
    private void Dialog_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (ViewModel is not { IsChangeShown: true })
        {
            return;
        }

        // Marked handled before filtering, so even Enter, backspace and space never reach the
        // focused control as text.
        e.Handled = true;

        var text = e.Text;
        // These characters are dropped here because PreviewKeyDown already acts on Enter, space
        // and backspace; passing them on would apply them twice.
        if (string.IsNullOrEmpty(text) || text is "\r" or "\n" or "\b" or " ")
        {
            return;
        }

        ViewModel.TypeOverChange(e.Text);
    }

    /// <summary>
    /// Like the text path, this does nothing until IsChangeShown is true.
    /// </summary>
    private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel is not { IsChangeShown: true })
        {
            return;
        }

        switch (e.Key)
        {
            // Enter advances to the next sale, but only once the
            // cashier has actually touched the change box. If they
            // haven't typed anything yet we let the event fall
            // through so the focused button (New Sale by default —
            // auto-focused when the panel appears) handles it
            // normally. Repeats are swallowed so holding Enter
            // doesn't burn through multiple sales.
            case Key.Enter:
                // Checked before HasTypedOverChange, so a held Enter is swallowed even when
                // nothing has been typed.
                if (e.IsRepeat)
                {
                    e.Handled = true;
                    return;
                }
                if (viewModel.HasTypedOverChange)
                {
                    e.Handled = true;
                    viewModel.StartNextSale();
                }
                break;

            // Space is skipped by the PreviewTextInput path, so it is
            // routed through TypeOverChange from here instead.
            case Key.Space:
                viewModel.TypeOverChange(" ");
                e.Handled = true;
                break;

            case Key.Back:
                viewModel.EraseOverChange();
                e.Handled = true;
                break;
        }
    }

    // --- Focus follow the cashier's click ---
    //
    // A mouse click on the method strip or the currency picker
    // moves keyboard focus to the clicked control. Rather than
    // making the cashier click a second time to reach the input,
    // follow the click straight into the amount/reference field,
    // once the click itself has been processed.
    private void MethodStrip_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        => Dispatcher.BeginInvoke(new System.Action(FocusFieldForMethod), DispatcherPriority.Input);

    private void CurrencyChips_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        => Dispatcher.BeginInvoke(new System.Action(FocusFieldForMethod), DispatcherPriority.Input);

    private void ChangeCurrency_DropDownClosed(object sender, System.EventArgs e)
    {
        // The open popup steals focus from the field the cashier was typing in. Picking a
        // currency hands focus back to the change amount when it is visible, otherwise to
        // the field of the chosen method.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
        {
            if (ChangeOtherBox is { IsVisible: true })
            {
                ChangeOtherBox.Focus();
            }
            else
            {
                FocusFieldForMethod();
            }
        }));
    }

    // A row's currency selector has the same "closed popup steals the field's focus" problem
    // as ChangeCurrency_DropDownClosed above. The selector's Tag holds its own field (wired in
    // XAML), so focus goes back to exactly the field that owns it.
    private void CurrencySelector_DropDownClosed(object sender, System.EventArgs e)
    {
        // Returns silently when the sender has no TextBox in Tag, such as a selector whose Tag
        // binding is unresolved.
        if (sender is not System.Windows.FrameworkElement { Tag: TextBox field })
            return;

        Dispatcher.BeginInvoke(new System.Func<bool>(() => field.Focus()), DispatcherPriority.Input);
    }

    /// <summary>
    /// Does nothing when there is no view model or the chosen method has no input field.
    /// </summary>
    private void FocusFieldForMethod()
    {
        if (DataContext is not ConfirmCheckoutDialogViewModel viewModel)
            return;

        // Whichever field the chosen method actually uses; otherwise there's nothing to focus.
        var target = viewModel.IsCashPayment ? AmountReceivedBox
            : viewModel.IsMixedPayment ? MixedCashBox
            : viewModel.IsReferenceVisible ? ReferenceBox
            : null;

        target?.Focus();
    }
}
