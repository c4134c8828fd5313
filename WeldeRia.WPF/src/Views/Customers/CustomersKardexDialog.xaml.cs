/*
 * Code-behind for a customer kardex control: pressing Down in the search box moves focus into the
 * open suggestion list, and hooked text boxes accept only digits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace WeldeRia.WPF.Views.Customers {
    public partial class CustomersKardexDialog : UserControl {
        public CustomersKardexDialog() {
            InitializeComponent();
        }

        private void SearchTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key != System.Windows.Input.Key.Down) return;
            if (!SuggestionsPopup.IsOpen || CustomerSuggestionsListBox.Items.Count == 0) return;

            CustomerSuggestionsListBox.SelectedIndex = 0;
            var item = CustomerSuggestionsListBox.ItemContainerGenerator
                .ContainerFromIndex(0) as ListBoxItem;
            // The container is null when the item has not been generated yet, so focus is skipped
            // then.
            item?.Focus();
            e.Handled = true;
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            // Any non-digit character rejects the whole input, for example "a" or "1a".
            e.Handled = new Regex("[^0-9]+").IsMatch(e.Text);
        }
    }
}
