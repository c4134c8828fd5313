using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Products;

/// <summary>
/// Content of the dialog that edits a product; it closes with <c>true</c> once the product is saved.
/// </summary>
public partial class EditProductView : UserControl
{
    /// <summary>
    /// The dialog's behaviour comes entirely from its markup and its data context.
    /// </summary>
    public EditProductView()
    {
        InitializeComponent();
    }
}
