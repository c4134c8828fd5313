using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Theme preview cards.
/// </summary>
public partial class ThemeCards : UserControl
{
    /// <summary>
    /// Only loads XAML; the cards bind to theme data.
    /// </summary>
    public ThemeCards()
    {
        InitializeComponent();
    }
}
