/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Users;

public partial class AuthorizationDialog : UserControl
{
    public AuthorizationDialog()
    {
        InitializeComponent();
    }
}
