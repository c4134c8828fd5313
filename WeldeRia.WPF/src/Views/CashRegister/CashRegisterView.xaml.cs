/*
 * Code-behind for the cash register view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.CashRegister;

public partial class CashRegisterView : UserControl
{
    public CashRegisterView()
    {
        InitializeComponent();
    }
}
