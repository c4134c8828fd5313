/*
 * Code-behind for a categories control that moves keyboard focus to the new-category box whenever
 * the list step appears.
 */
using System.Windows;
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Categories {
    public partial class CategoriesDialog : UserControl {
        public CategoriesDialog() {
            InitializeComponent();
        }

        private void ListStep_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Only a change to visible passes; hiding gives false and is ignored.
            if (e.NewValue is true) {
                NewCategoryBox.Focus();
            }
        }
    }
}
