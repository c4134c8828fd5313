using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace WeldeRia.WPF.Views.SavedDiscounts;

/// <summary>
/// Content of the Save Discount dialog.
/// </summary>
public partial class SavedDiscountsDialog : UserControl
{
    /// <summary>
    /// Only loads XAML; the result is handled by the bound dialog host.
    /// </summary>
    public SavedDiscountsDialog()
    {
        InitializeComponent();
    }
}
