/*
 * Code-behind for the remove-stock dialog control; it only initializes its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Products {
    public partial class RemoveProductStockDialog : UserControl {
        public RemoveProductStockDialog() {
            InitializeComponent();
        }
    }
}
