using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace WeldeRia.WPF.Views.Sale;

/// <summary>
/// Content of the bulk-quantity prompt.
/// </summary>
public partial class BulkQuantityDialog : UserControl
{
    /// <summary>
    /// Only loads XAML; the quantity is bound to its DataContext.
    /// </summary>
    public BulkQuantityDialog()
    {
        InitializeComponent();
    }
}
