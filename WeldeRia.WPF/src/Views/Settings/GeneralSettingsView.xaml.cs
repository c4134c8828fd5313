using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// General settings section.
/// </summary>
public partial class GeneralSettingsView : UserControl
{
    /// <summary>
    /// Only loads XAML; settings come through bindings.
    /// </summary>
    public GeneralSettingsView()
    {
        InitializeComponent();
    }
}
