using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.Views.Customers {
    public partial class ApplyPaymentDialog : UserControl {
        public ApplyPaymentDialog() {
            InitializeComponent();
        }

        /// <summary>
        /// Click sobre un chip de divisa devuelve el foco al monto a cancelar,
        /// sin robarse el primer clic (handled = false).
        /// </summary>
        private void CurrencyChips_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Queuing at Input priority lets the chip's click finish selecting the currency before
            // focus moves back.
            Dispatcher.BeginInvoke(DispatcherPriority.Input,
                new Func<bool>(() => PaymentAmountBox.Focus()));
        }

        /// <summary>
        /// Al cerrar el dropdown de divisa de cambio, devuelve el foco: al monto
        /// "otra" si el selector reveló ese campo, o al monto a cancelar si no.
        /// </summary>
        private void ChangeCurrency_DropDownClosed(object sender, System.EventArgs e) {
            // Loaded priority waits until layout has applied the new selection, so
            // ChangeOtherBox's visibility is current when checked.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {
                if (ChangeOtherBox is { IsVisible: true }) {
                    ChangeOtherBox.Focus();
                } else {
                    PaymentAmountBox.Focus();
                }
            }));
        }
    }
}
