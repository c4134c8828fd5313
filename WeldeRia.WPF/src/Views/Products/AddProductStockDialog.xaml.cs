using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Products;

/// <summary>
/// Content of the dialog that adds stock to a product; it closes with the quantity and the reason.
/// </summary>
public partial class AddProductStockDialog : UserControl
{
    /// <summary>
    /// The dialog's behaviour comes entirely from its markup and its data context.
    /// </summary>
    public AddProductStockDialog()
    {
        InitializeComponent();
    }
}
