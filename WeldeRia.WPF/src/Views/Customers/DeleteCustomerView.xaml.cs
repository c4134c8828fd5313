/*
 * Code-behind for the delete-customer control; it only initializes its XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Customers {
    public partial class DeleteCustomerView : UserControl {
        public DeleteCustomerView() { InitializeComponent(); }
    }
}
