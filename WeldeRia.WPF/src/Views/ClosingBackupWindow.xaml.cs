/*
 * Code-behind for a window whose constructor only loads its XAML markup.
 */
using System.Windows;

namespace WeldeRia.WPF.Views;

public partial class ClosingBackupWindow : Window
{
    public ClosingBackupWindow()
    {
        InitializeComponent();
    }
}
