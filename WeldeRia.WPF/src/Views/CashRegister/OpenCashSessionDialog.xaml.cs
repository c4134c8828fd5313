/*
 * Code-behind for the open cash session dialog; it only loads its XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.CashRegister;

public partial class OpenCashSessionDialog : UserControl
{
    public OpenCashSessionDialog()
    {
        InitializeComponent();
    }
}
