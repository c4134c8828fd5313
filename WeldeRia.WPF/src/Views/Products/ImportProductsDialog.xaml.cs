using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Products;

/// <summary>
/// Content of the dialog that imports products from an Excel file: template, backup, preview and
/// apply.
/// </summary>
public partial class ImportProductsDialog : UserControl
{
    /// <summary>
    /// The dialog's behaviour comes entirely from its markup and its data context.
    /// </summary>
    public ImportProductsDialog()
    {
        InitializeComponent();
    }
}
