/*
 * Window whose constructor loads the XAML; ShowStatus writes a message into the status text
 * element and makes it visible.
 */
using System.Windows;

namespace WeldeRia.WPF.Views;

/// <summary>
/// Interaction logic for SplashScreenPOS.xaml
/// </summary>
public partial class SplashScreenPOS : Window
{
    public SplashScreenPOS()
    {
        InitializeComponent();
    }

    public void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }
}
