/*
 * Code-behind for a dialog control that adds no logic beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Sale;

public partial class MiscellaneousProductDialog : UserControl
{
    public MiscellaneousProductDialog()
    {
        InitializeComponent();
    }
}
