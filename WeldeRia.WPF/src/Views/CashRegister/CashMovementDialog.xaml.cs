/*
 * Code-behind for the cash movement dialog; it only loads its XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.CashRegister;

public partial class CashMovementDialog : UserControl
{
    public CashMovementDialog()
    {
        InitializeComponent();
    }
}
