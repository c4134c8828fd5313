/*
 * Code-behind that just initializes the sign-in view from XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Users;

public partial class SignInView : UserControl
{
    public SignInView()
    {
        InitializeComponent();
    }
}
