using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Printing settings section.
/// </summary>
public partial class PrintingSettingsView : UserControl
{
    /// <summary>
    /// Only loads XAML; settings come through bindings.
    /// </summary>
    public PrintingSettingsView()
    {
        InitializeComponent();
    }
}
