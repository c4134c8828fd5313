/*
 * Code-behind for the add-customer control; it only loads its XAML layout.
 */
using System.Windows.Controls;
using System.Windows;

namespace WeldeRia.WPF.Views.Customers {
    public partial class AddCustomerView : UserControl {
        public AddCustomerView() {
            InitializeComponent();
        }
    }
}
