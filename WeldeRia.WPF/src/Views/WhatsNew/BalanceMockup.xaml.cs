/*
 * Loads the XAML and plays its Demo storyboard only while visible.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.WhatsNew;

public partial class BalanceMockup : UserControl
{
    public BalanceMockup()
    {
        InitializeComponent();

        DemoAnimation.PlayWhileVisible(this);
    }
}
