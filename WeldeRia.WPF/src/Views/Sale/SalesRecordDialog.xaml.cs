/*
 * Code-behind for a sales record view that adapts its layout to the available width, handles keys
 * in the search box and opens per-row menus. When the DataContext changes, the PropertyChanged
 * subscription moves from the old view model to the new one, so the search box regains focus once
 * a return ends. Size changes update IsCompact and IsNarrow and directly resize, hide and re-pad
 * columns of both grids. Enter runs a sale-number search only when the text parses, and Down moves
 * focus into the customer suggestions.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.ViewModels.Sale;

namespace WeldeRia.WPF.Views.Sale;

public partial class SalesRecordDialog : UserControl
{
    /// <summary>
    /// The thresholds nest, so a width of 1300 is compact (icon-only actions) but not narrow, while
    /// 1200 is both.
    /// </summary>
    private const double IconsOnlyWidthThreshold = 1380; // below this, show icon-only actions
    private const double SecondaryColumnsWidthThreshold = 1250; // below this, hide non-essential columns
    private const double IconActionsWidth = 160;
    private const double NarrowDetailsPaneWidth = 300;
    private static readonly Thickness DenseCellPadding = new(8);
    private static readonly Thickness DenseHeaderPadding = new(8, 10, 8, 10);

    /// <summary>
    /// Set only by SalesRecordDialog_SizeChanged through the private setter, so it stays false
    /// until the first size change.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(SalesRecordDialog),
            new PropertyMetadata(false));

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        private set => SetValue(IsCompactProperty, value);
    }

    public static readonly DependencyProperty IsNarrowProperty =
        DependencyProperty.Register(nameof(IsNarrow), typeof(bool), typeof(SalesRecordDialog),
            new PropertyMetadata(false));

    public bool IsNarrow
    {
        get => (bool)GetValue(IsNarrowProperty);
        private set => SetValue(IsNarrowProperty, value);
    }

    public SalesRecordDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the replaced view model stops it from still moving focus on this control.
        if (e.OldValue is SalesRecordDialogViewModel oldVm)
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is SalesRecordDialogViewModel newVm)
            newVm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SalesRecordDialogViewModel.IsReturning) &&
            sender is SalesRecordDialogViewModel vm &&
            !vm.IsReturning)
        {
            // Focus is queued on the dispatcher instead of being set inline, so it runs after the
            // current change notification has finished.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                SearchTextBox.Focus();
            });
        }
    }

    private void SalesRecordDialog_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width < IconsOnlyWidthThreshold;
        var narrow = e.NewSize.Width < SecondaryColumnsWidthThreshold;

        IsCompact = compact;
        IsNarrow = narrow;

        // Icon-only actions when narrow; relax the MinWidth back to 260 when wide.
        ActionsColumn.MinWidth = compact ? IconActionsWidth : 260;
        // When wide, Auto lets the actions column size to its content.
        ActionsColumn.Width = compact ? new DataGridLength(IconActionsWidth) : DataGridLength.Auto;

        // Hide non-essential columns when narrow.
        var secondaryVisibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        PaymentMethodColumn.Visibility = secondaryVisibility;
        DetailPriceColumn.Visibility = secondaryVisibility;
        // When narrow, the details pane gets a fixed 300 pixels; otherwise it takes a 20-weight
        // star share of the remaining width.
        DetailsPaneColumn.Width = narrow
            ? new GridLength(NarrowDetailsPaneWidth)
            : new GridLength(20, GridUnitType.Star);

        DetailNameColumn.MinWidth = narrow ? 100 : 110;
        CustomerColumn.MinWidth = narrow ? 80 : 130;

        // Dense cell and header padding when narrow; theme defaults otherwise.
        foreach (var grid in new[] { SalesGrid, DetailsGrid })
        {
            if (narrow)
            {
                MaterialDesignThemes.Wpf.DataGridAssist.SetCellPadding(grid, DenseCellPadding);
                MaterialDesignThemes.Wpf.DataGridAssist.SetColumnHeaderPadding(grid, DenseHeaderPadding);
            }
            else
            {
                // ClearValue removes the local value, so the padding falls back to the theme value
                // instead of keeping the dense padding.
                grid.ClearValue(MaterialDesignThemes.Wpf.DataGridAssist.CellPaddingProperty);
                grid.ClearValue(MaterialDesignThemes.Wpf.DataGridAssist.ColumnHeaderPaddingProperty);
            }
        }
    }

    private async void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // If TryParseSearch rejects the text, Enter stays unhandled and keeps its normal
            // routing.
            if (DataContext is SalesRecordDialogViewModel vm
                && SaleNumbering.TryParseSearch(SearchTextBox.Text, out var saleNumber))
            {
                // Handled must be set before the await, because routing continues as soon as the
                // handler yields.
                e.Handled = true;
                await vm.SearchSaleNumberAsync(saleNumber);
                // Selecting all the text afterwards lets the next number be typed straight over
                // it.
                SearchTextBox.Focus();
                SearchTextBox.SelectAll();
            }
        }
        else if (e.Key == Key.Down)
        {
            // Selecting index 0 and focusing its container moves keyboard navigation from the text
            // box into the list.
            if (SuggestionsPopup.IsOpen && CustomerSuggestionsListBox.Items.Count > 0)
            {
                CustomerSuggestionsListBox.SelectedIndex = 0;
                ((ListBoxItem)CustomerSuggestionsListBox.ItemContainerGenerator.ContainerFromIndex(0)).Focus();
                e.Handled = true;
            }
        }
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Any input chunk that contains a non-digit is rejected, so "5" passes while "a" or "5a"
        // is blocked.
        var regex = new Regex("[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }

    private void TicketMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu != null)
        {
            // The context menu is not in the button's visual tree, so the row's DataContext is
            // copied for its bindings, and it opens below the button on a left click.
            btn.ContextMenu.DataContext = btn.DataContext;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }
}
