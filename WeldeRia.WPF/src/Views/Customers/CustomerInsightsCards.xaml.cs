using System.Windows.Controls;

namespace WeldeRia.WPF.Views.Customers {
    /// <summary>
    /// Code-behind del control reutilizable de tarjetas de insights de clientes.
    /// </summary>
    public partial class CustomerInsightsCards : UserControl {
        /// <summary>
        /// Holds no logic; the cards bind to whatever view model is set as data context.
        /// </summary>
        public CustomerInsightsCards() {
            InitializeComponent();
        }
    }
}
