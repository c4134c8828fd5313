/*
 * Code-behind for the close cash session dialog; it only loads its XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.CashRegister;

public partial class CloseCashSessionDialog : UserControl
{
    public CloseCashSessionDialog()
    {
        InitializeComponent();
    }
}
