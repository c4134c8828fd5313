using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Products;

/// <summary>
/// Content of the product kardex dialog: the inventory movements, their filters, pages and export.
/// Opened through <c>DialogService.ShowTopDialogAsync</c>, which needs the parameterless constructor.
/// </summary>
public partial class ProductsKardexDialog : UserControl
{
    /// <summary>
    /// The dialog's behaviour comes entirely from its markup and its data context.
    /// </summary>
    public ProductsKardexDialog()
    {
        InitializeComponent();
    }
}
