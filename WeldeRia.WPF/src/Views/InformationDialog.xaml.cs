/*
 * Code-behind for a user control; the constructor just loads the XAML markup.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace WeldeRia.WPF.Views;

public partial class InformationDialog : UserControl
{
    public InformationDialog()
    {
        InitializeComponent();
    }
}
