/*
 * Once loaded, it focuses the name box and selects its text, so typing replaces the existing name.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Categories;

public partial class EditCategoryView : UserControl
{
    public EditCategoryView()
    {
        InitializeComponent();
    }

    private void EditCategoryView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        NameBox.Focus();
        NameBox.SelectAll();
    }
}
