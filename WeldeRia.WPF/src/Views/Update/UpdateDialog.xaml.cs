/*
 * Code-behind that only loads this user control's XAML layout.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Update;

public partial class UpdateDialog : UserControl
{
    public UpdateDialog()
    {
        InitializeComponent();
    }
}
