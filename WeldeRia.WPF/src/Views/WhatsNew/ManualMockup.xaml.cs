/*
 * Code-behind for a control that loads XAML without any demo animation.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.WhatsNew;

public partial class ManualMockup : UserControl
{
    public ManualMockup()
    {
        InitializeComponent();
    }
}
