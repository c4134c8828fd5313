/*
 * Once the category deletion view has loaded, it focuses the cancel button so keyboard input
 * starts there.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Categories;

public partial class DeleteCategoryView : UserControl
{
    public DeleteCategoryView()
    {
        InitializeComponent();
    }

    private void DeleteCategoryView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        CancelButton.Focus();
    }
}
