// Stand-in for the MaterialDesign library: padding of a DataGrid's cells and column headers.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Paddings set on a DataGrid and inherited by its cells and column headers, whose styles in
/// Themes/MaterialDesign.xaml apply them. Clearing a value brings back the default.
/// </summary>
public static class DataGridAssist
{
    /// <summary>Identifies the CellPadding attached property (default 12,8).</summary>
    public static readonly DependencyProperty CellPaddingProperty = DependencyProperty.RegisterAttached("CellPadding",
        typeof(Thickness), typeof(DataGridAssist), new FrameworkPropertyMetadata(new Thickness(12, 8, 12, 8), FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>Identifies the ColumnHeaderPadding attached property (default 12,10).</summary>
    public static readonly DependencyProperty ColumnHeaderPaddingProperty = DependencyProperty.RegisterAttached("ColumnHeaderPadding",
        typeof(Thickness), typeof(DataGridAssist), new FrameworkPropertyMetadata(new Thickness(12, 10, 12, 10), FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>Sets the cell padding of <paramref name="element"/> (a DataGrid).</summary>
    public static void SetCellPadding(DependencyObject element, Thickness value) => element.SetValue(CellPaddingProperty, value);

    /// <summary>The cell padding in effect on <paramref name="element"/>.</summary>
    public static Thickness GetCellPadding(DependencyObject element) => (Thickness)element.GetValue(CellPaddingProperty);

    /// <summary>Sets the column header padding of <paramref name="element"/> (a DataGrid).</summary>
    public static void SetColumnHeaderPadding(DependencyObject element, Thickness value) => element.SetValue(ColumnHeaderPaddingProperty, value);

    /// <summary>The column header padding in effect on <paramref name="element"/>.</summary>
    public static Thickness GetColumnHeaderPadding(DependencyObject element) => (Thickness)element.GetValue(ColumnHeaderPaddingProperty);
}
