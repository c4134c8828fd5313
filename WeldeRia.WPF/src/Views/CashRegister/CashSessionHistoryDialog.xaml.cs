/*
 * Adapts the cash session history grids to the available width and to the view model's state.
 * Layout is redone on three triggers. The first is the view model's HasForeignHistory or
 * ShowsUsers changing, watched once a DataContext arrives. The second is the dialog's own size
 * changing. The third is the operations grid's size changing, which updates _isNarrow, the value
 * PlaceUser reads. Foreign-currency history raises both width thresholds and fixes the money
 * columns at 115.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using MaterialDesignThemes.Wpf;
using WeldeRia.WPF.ViewModels.CashRegister;

namespace WeldeRia.WPF.Views.CashRegister;

public partial class CashSessionHistoryDialog : UserControl
{
    /// <summary>
    /// These are the widths below which actions shrink to icons and secondary columns collapse.
    /// ApplyResponsiveColumns swaps them for 1390 and 1320 when foreign history is shown.
    /// </summary>
    private const double IconsOnlyWidthThreshold = 1290;
    private const double SecondaryColumnsWidthThreshold = 1190;
    private const double IconActionsWidth = 72;
    private static readonly Thickness DenseCellPadding = new(8);
    private static readonly Thickness DenseHeaderPadding = new(8, 10, 8, 10);
    public static readonly DependencyProperty IsCompactProperty = DependencyProperty.Register(
        nameof(IsCompact), typeof(bool), typeof(CashSessionHistoryDialog), new PropertyMetadata(false));
    /// <summary>
    /// Read-only from outside; it mirrors the icons-only decision made in ApplyResponsiveColumns.
    /// </summary>
    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        private set => SetValue(IsCompactProperty, value);
    }
    public static readonly DependencyProperty IsUserInDetailProperty = DependencyProperty.Register(
        nameof(IsUserInDetail), typeof(bool), typeof(CashSessionHistoryDialog), new PropertyMetadata(false));
    /// <summary>
    /// True only when users are shown and the operations grid is narrow, which is exactly when the
    /// user column is collapsed.
    /// </summary>
    public bool IsUserInDetail
    {
        get => (bool)GetValue(IsUserInDetailProperty);
        private set => SetValue(IsUserInDetailProperty, value);
    }
    public static readonly DependencyProperty OperationMethodInTypeProperty =
        DependencyProperty.Register(nameof(OperationMethodInType), typeof(bool),
            typeof(CashSessionHistoryDialog));
    /// <summary>
    /// Follows _isNarrow; it is true exactly while OperationMethodColumn is collapsed.
    /// </summary>
    public bool OperationMethodInType
    {
        get => (bool)GetValue(OperationMethodInTypeProperty);
        private set => SetValue(OperationMethodInTypeProperty, value);
    }
    /// <summary>
    /// The operations grid counts as narrow below this width: 619 is narrow and 620 is wide.
    /// </summary>
    private const double OperationsWideLayoutMinWidth = 620;
    /// <summary>
    /// Set by OperationsGrid_SizeChanged and read by PlaceUser; it stays false until the operations
    /// grid first reports a size.
    /// </summary>
    private bool _isNarrow;

    public CashSessionHistoryDialog()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Layout depends on the view model, so it is applied as soon as a
            // CashSessionHistoryDialogViewModel arrives and again whenever one of its two watched
            // flags changes.
            if (DataContext is CashSessionHistoryDialogViewModel dialog)
            {
                dialog.PropertyChanged += (_, e) =>
                {
                    // Foreign history changes both the money column widths and the width
                    // thresholds, so both steps are redone.
                    if (e.PropertyName == nameof(CashSessionHistoryDialogViewModel.HasForeignHistory))
                    {
                        ApplyCurrencyColumnWidths();
                        ApplyResponsiveColumns(ActualWidth);
                    }
                    if (e.PropertyName == nameof(CashSessionHistoryDialogViewModel.ShowsUsers))
                        PlaceUser();
                };
                PlaceUser();
                ApplyCurrencyColumnWidths();
                ApplyResponsiveColumns(ActualWidth);
            }
        };
    }

    private void PlaceUser()
    {
        // With no matching view model, show is false, so both the user column and IsUserInDetail
        // are off.
        var show = DataContext is CashSessionHistoryDialogViewModel d && d.ShowsUsers;
        OperationUserColumn.Visibility = show && !_isNarrow ? Visibility.Visible : Visibility.Collapsed;
        IsUserInDetail = show && _isNarrow;
    }

    private void ApplyCurrencyColumnWidths()
    {
        var hasForeignHistory = DataContext is CashSessionHistoryDialogViewModel d && d.HasForeignHistory;
        // With foreign history, the expected, counted and difference columns are fixed at 115 and
        // capped there. Without it, they size to content with no cap.
        foreach (var column in new[] { ExpectedColumn, CountedColumn, DifferenceColumn })
        {
            column.Width = hasForeignHistory ? new DataGridLength(115) : DataGridLength.Auto;
            column.MaxWidth = hasForeignHistory ? 115d : double.PositiveInfinity;
        }
    }

    private void CashSessionHistoryDialog_SizeChanged(object sender, SizeChangedEventArgs e) =>
        ApplyResponsiveColumns(e.NewSize.Width);
    /// <summary>
    /// Example without foreign history at width 1200: 1200 &lt; 1290 switches to icons only
    /// (actions 72 wide, dense padding), but 1200 ≥ 1190 keeps the secondary columns. At 1150 both
    /// apply, so expected, counted and status collapse and the date columns become 120.
    /// </summary>
    private void ApplyResponsiveColumns(double width)
    {
        var hasForeignHistory = DataContext is CashSessionHistoryDialogViewModel dialog &&
                                dialog.HasForeignHistory;
        var iconsOnlyThreshold = hasForeignHistory ? 1390d : IconsOnlyWidthThreshold;
        var secondaryColumnsThreshold = hasForeignHistory ? 1320d : SecondaryColumnsWidthThreshold;
        var useIconsOnly = width < iconsOnlyThreshold;
        var collapseSecondary = width < secondaryColumnsThreshold;
        IsCompact = useIconsOnly;
        ActionsColumn.MinWidth = useIconsOnly ? IconActionsWidth : 110;
        ActionsColumn.Width = useIconsOnly
            ? new DataGridLength(IconActionsWidth)
            : DataGridLength.Auto;
        if (useIconsOnly)
        {
            DataGridAssist.SetCellPadding(HistoryGrid, DenseCellPadding);
            DataGridAssist.SetColumnHeaderPadding(HistoryGrid, DenseHeaderPadding);
        }
        else
        {
            // Clearing the values instead of setting defaults lets the grid fall back to its
            // styled padding.
            HistoryGrid.ClearValue(DataGridAssist.CellPaddingProperty);
            HistoryGrid.ClearValue(DataGridAssist.ColumnHeaderPaddingProperty);
        }
        var secondaryVisibility = collapseSecondary ? Visibility.Collapsed : Visibility.Visible;
        // When expected cash may not be viewed, the expected and difference columns stay collapsed
        // at any width. Otherwise the difference column ignores width entirely.
        var expectedHidden = DataContext is CashSessionHistoryDialogViewModel expectedDialog &&
                             !expectedDialog.CanViewExpectedCash;
        ExpectedColumn.Visibility = expectedHidden ? Visibility.Collapsed : secondaryVisibility;
        DifferenceColumn.Visibility = expectedHidden ? Visibility.Collapsed : Visibility.Visible;
        CountedColumn.Visibility = secondaryVisibility;
        StatusColumn.Visibility = secondaryVisibility;
        var dateColumnWidth = collapseSecondary ? new DataGridLength(120) : DataGridLength.Auto;
        OpenedAtColumn.Width = dateColumnWidth;
        ClosedAtColumn.Width = dateColumnWidth;
        // When secondary columns collapse, the detail pane's star share grows from 26 to 43.
        CortePaneColumn.Width = new GridLength(collapseSecondary ? 43 : 26, GridUnitType.Star);
    }

    private void OperationsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        _isNarrow = e.NewSize.Width < OperationsWideLayoutMinWidth;
        OperationMethodColumn.Visibility = _isNarrow ? Visibility.Collapsed : Visibility.Visible;
        OperationMethodInType = _isNarrow;
        PlaceUser();
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects the typed text whenever it contains any character outside 0–9, so only digits
        // get through.
        var regex = new Regex("[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }
}
