using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Appearance settings section.
/// </summary>
public partial class AppearanceSettingsView : UserControl
{
    /// <summary>
    /// Only loads XAML; settings come through bindings.
    /// </summary>
    public AppearanceSettingsView()
    {
        InitializeComponent();
    }
}
