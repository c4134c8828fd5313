/*
 * Loads the XAML and plays its Demo storyboard only while visible.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.WhatsNew;

public partial class PriceMockup : UserControl
{
    public PriceMockup()
    {
        InitializeComponent();

        DemoAnimation.PlayWhileVisible(this);
    }
}
