using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Products;

/// <summary>
/// Content of the dialog that deletes a product; it closes with <c>true</c> once the product is
/// deleted, or tells that a product with sales can't be deleted.
/// </summary>
public partial class DeleteProductView : UserControl
{
    /// <summary>
    /// The dialog's behaviour comes entirely from its markup and its data context.
    /// </summary>
    public DeleteProductView()
    {
        InitializeComponent();
    }
}
