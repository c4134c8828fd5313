/*
 * Loads the XAML and plays its Demo storyboard only while visible.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.WhatsNew;

public partial class PaperMockup : UserControl
{
    public PaperMockup()
    {
        InitializeComponent();

        DemoAnimation.PlayWhileVisible(this);
    }
}
