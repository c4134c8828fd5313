using WeldeRia.WPF.ViewModels;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WeldeRia.WPF.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private const double BrandNameCollapseWidth = 1500;

    public MainWindow(MainViewModel mainViewModel)
    {
        InitializeComponent();

        DataContext = mainViewModel;

        // Both handlers run on first render; the backup timer starts without waiting for the async
        // startup work to finish.
        ContentRendered += async (_, _) => await mainViewModel.OnWindowRenderedAsync();
        ContentRendered += (_, _) => mainViewModel.AutoBackup.Start();
        // The backup view model receives the event args, so it can cancel or defer the close.
        Closing += (_, e) => mainViewModel.AutoBackup.OnWindowClosing(this, e);

        mainViewModel.PropertyChanged += (_, e) =>
        {
            // Signing in or out changes whether the brand zone may size itself, so the width is
            // recomputed.
            if (e.PropertyName == nameof(MainViewModel.IsUserShown))
            {
                UpdateBrandZone();
            }
        };


        // The right actions can grow or shrink without the window resizing, so the brand zone
        // follows them directly.
        RightActions.SizeChanged += (_, _) => UpdateBrandZone();
    }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 1500 pixels wide the brand name is hidden, e.g. a 1366-wide window shows no name.
        BrandName.Visibility = e.NewSize.Width < BrandNameCollapseWidth ? Visibility.Collapsed : Visibility.Visible;
        UpdateBrandZone();
    }

    // Match the right actions' width so the middle stays centered in the window; while a user
    // is signed in on a narrow window, let the brand zone size itself instead.
    private void UpdateBrandZone()
    {
        var signedIn = DataContext is MainViewModel mvm && mvm.IsUserShown;
        // NaN means Auto width in WPF, letting the zone shrink to its content.
        BrandZone.Width = signedIn && ActualWidth < BrandNameCollapseWidth ? double.NaN : RightActions.ActualWidth;
    }

    private async void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainViewModel mainViewModel)
        {
            // Navigation reads the selection from the view model, so this handler only triggers
            // it.
            await mainViewModel.NavigateAsync();
        }
    }

    // The dialog card lives inside the host's ControlTemplate, so it can't be given an
    // x:Name in XAML. Find it from the template instead.
    private UIElement? DialogCard =>
        RootDialogHost.Template?.FindName("PART_PopupContentElement", RootDialogHost) as UIElement;

    // Re-enable the open/close transitions the theme disables on the card by default.
    private void RootDialogHost_Loaded(object sender, RoutedEventArgs e)
    {
        if (DialogCard is { } card)
        {
            TransitionAssist.SetDisableTransitions(card, false);
        }
    }

    // Send focus where a modal dialog expects to live. Doing it here, after the popup and
    // its transition have taken the home window's focus, is what makes it stick.
    private void RootDialogHost_DialogOpened(object sender, DialogOpenedEventArgs eventArgs)
    {
        // Input priority runs after pending layout and render work, so focus is set once the popup
        // is ready.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (DialogCard is { } card && !card.IsKeyboardFocusWithin)
            {
                card.Focus();
                // Focusing the card first puts focus inside it, so moving to the first element
                // stays within the dialog.
                card.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        });
    }

    // Once the card has somewhere better to be, nothing is allowed to settle on it.
    private void RootDialogHost_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only blocks focus returning to the card itself while something inside it already holds
        // focus.
        if (DialogCard is { } card && card.IsKeyboardFocusWithin && e.NewFocus == card)
        {
            e.Handled = true;
        }
    }

}
