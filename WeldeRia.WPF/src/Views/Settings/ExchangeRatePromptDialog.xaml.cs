using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Content of the exchange-rate prompt dialog.
/// </summary>
public partial class ExchangeRatePromptDialog : UserControl
{
    /// <summary>
    /// Only loads XAML; the rate is bound to its DataContext.
    /// </summary>
    public ExchangeRatePromptDialog()
    {
        InitializeComponent();
    }
}
