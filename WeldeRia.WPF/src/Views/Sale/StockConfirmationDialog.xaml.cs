using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WeldeRia.WPF.ViewModels.Sale;

namespace WeldeRia.WPF.Views.Sale;

/// <summary>
/// Content of the question asked before selling past the stock (StockConfirmationPrompt).
/// </summary>
public partial class StockConfirmationDialog : UserControl
{
    /// <summary>
    /// Loads the markup; the question and its answers are bound to the DataContext.
    /// </summary>
    public StockConfirmationDialog()
    {
        InitializeComponent();
        // The keyboard moves into the question once it shows, so keys that arrive while it is open
        // reach it rather than the search box behind it; Decline, the safe answer, holds focus.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => DeclineButton.Focus(), DispatcherPriority.Input);
    }

    // Text typed while the question is open is a scanned code arriving behind it; the view
    // model then tells the clerk that code was not added once the question is answered.
    private void StockConfirmationDialog_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (DataContext is StockConfirmationDialogViewModel viewModel && e.Text is not ("" or "\r" or "\n"))
        {
            viewModel.HasPendingTyping = true;
        }
    }
}
