using System.Windows;
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.License;

/// <summary>
/// Vista de bloqueo para funciones con condición Pro.
/// </summary>
public partial class FunctionProLockedDialog : UserControl
{
    /// <summary>
    /// Only builds the markup; the lock message is driven by the data context.
    /// </summary>
    public FunctionProLockedDialog()
    {
        InitializeComponent();
    }
}
