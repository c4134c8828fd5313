using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Backup settings section.
/// </summary>
public partial class BackupSettingsView : UserControl
{
    /// <summary>
    /// Only loads XAML; settings come through bindings.
    /// </summary>
    public BackupSettingsView()
    {
        InitializeComponent();
    }
}
