using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Users settings section.
/// </summary>
public partial class UsersSettingsView : UserControl
{
    /// <summary>
    /// Only loads XAML; users come through bindings.
    /// </summary>
    public UsersSettingsView()
    {
        InitializeComponent();
    }
}
