/*
 * Code-behind for a user control whose constructor only loads the XAML markup.
 */
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.WhatsNew;

public partial class WhatsNewDialog : UserControl
{
    public WhatsNewDialog()
    {
        InitializeComponent();
    }
}
