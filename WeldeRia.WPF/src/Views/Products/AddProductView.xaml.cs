using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Products;

/// <summary>
/// The page that creates a product with its starting stock; shown for
/// <c>AddProductViewModel</c> through the main window's data template.
/// </summary>
public partial class AddProductView : UserControl
{
    /// <summary>
    /// The page's behaviour comes entirely from its markup and its data context.
    /// </summary>
    public AddProductView()
    {
        InitializeComponent();
    }
}
