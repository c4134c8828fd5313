using System.Windows;
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.License;

/// <summary>
/// Vista interna del diálogo para activar Zenravan mediante código/serial.
/// </summary>
public partial class ActivateProDialog : UserControl
{
    /// <summary>
    /// Only builds the markup; activation logic lives in the data context.
    /// </summary>
    public ActivateProDialog()
    {
        InitializeComponent();
    }
}
