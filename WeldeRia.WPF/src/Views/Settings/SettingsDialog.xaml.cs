using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Content of the Settings dialog.
/// </summary>
public partial class SettingsDialog : UserControl
{
    /// <summary>
    /// Only loads XAML; sections are chosen through bindings.
    /// </summary>
    public SettingsDialog()
    {
        InitializeComponent();
    }
}
