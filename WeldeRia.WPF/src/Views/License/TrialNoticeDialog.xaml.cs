using System.Windows;
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.License;

/// <summary>
/// Aviso informativo del trial de Zenravan.
/// </summary>
public partial class TrialNoticeDialog : UserControl
{
    /// <summary>
    /// Only builds the markup; the trial details come from the data context.
    /// </summary>
    public TrialNoticeDialog()
    {
        InitializeComponent();
    }
}
