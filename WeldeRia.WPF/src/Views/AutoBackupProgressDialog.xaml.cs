/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views;

public partial class AutoBackupProgressDialog : UserControl
{
    public AutoBackupProgressDialog()
    {
        InitializeComponent();
    }
}
