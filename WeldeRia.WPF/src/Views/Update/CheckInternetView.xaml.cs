using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Update;

/// <summary>
/// Internet connection check.
/// </summary>
public partial class CheckInternetView : UserControl
{
    /// <summary>
    /// Only loads XAML; the check itself runs in the ViewModel.
    /// </summary>
    public CheckInternetView()
    {
        InitializeComponent();
    }
}
