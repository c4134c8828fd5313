using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TextInputEventArgs = System.Windows.Input.TextCompositionEventArgs;

namespace WeldeRia.WPF.Views.Settings;

/// <summary>
/// Sales settings section. Bring-into-view requests raised from inside the
/// Next Sale Number field are replaced by one for the whole field.
/// </summary>
public partial class SalesSettingsView : UserControl
{
    public SalesSettingsView()
    {
        InitializeComponent();
    }

    private void NextSaleNumberField_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // The field's own request passes through unchanged, which also keeps the replacement call
        // from being handled again.
        if (e.TargetObject == NextSaleNumberField)
        {
            return;
        }

        e.Handled = true;
        NextSaleNumberField.BringIntoView();
    }

    // Digit tiles accept only typed ASCII digits.
    private void DigitsOnly_PreviewTextInput(object sender, TextInputEventArgs e)
    {
        // An empty text passes, since All is true for no characters.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }
}
