/*
 * Code-behind for the edit-customer control; it only initializes its XAML.
 */
using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Customers {
    public partial class EditCustomerView : UserControl {
        public EditCustomerView() { InitializeComponent(); }
    }
}
