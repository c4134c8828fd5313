using System.Windows;
using System.Windows.Controls;
using WeldeRia.WPF.ViewModels.Customers;

namespace WeldeRia.WPF.Views.Customers {

    public partial class CustomersView : UserControl {
        /// <summary>
        /// Read-only to callers; the markup can bind to it to shrink action buttons.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(CustomersView),
                new PropertyMetadata(false));

        public bool IsCompact {
            get => (bool)GetValue(IsCompactProperty);
            private set => SetValue(IsCompactProperty, value);
        }

        /// <summary>
        /// Slightly lower than the products view's 1900, so the two screens collapse cards at
        /// different widths.
        /// </summary>
        private const double CardsCollapseWidthThreshold = 1880.0;
        /// <summary>
        /// Below 1360 the table switches to compact column widths; a full-screen 1366 wide window
        /// sits just above this edge.
        /// </summary>
        private const double CompactWidthThreshold = 1360.0;

        public CustomersView() { InitializeComponent(); }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e) {
            if (DataContext is CustomersViewModel vm) {
                vm.AreCardsCollapsed = InsightCardsLayout.ShouldCollapse(
                    ActualWidth, ActualHeight, CardsCollapseWidthThreshold);

                // Cards load after customers, each awaited in turn.
                await vm.LoadCustomersAsync();
                await vm.LoadCards();
            }
        }

        /// <summary>
        /// Cuando el contenedor es angosto (pantalla completa de 1366x768 o la
        /// ventana desmaximizada en una pantalla chica) las columnas de contacto
        /// y los botones de acción se achican, y "actions" se vuelve un ancho
        /// fijo en vez de Auto para que el panel de botones en fila no fuerce a
        /// la tabla entera a scrollear en horizontal.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (DataContext is CustomersViewModel vm) {
                // Cards are recomputed on every resize, before the compact early return below.
                vm.AreCardsCollapsed = InsightCardsLayout.ShouldCollapse(
                    e.NewSize.Width, e.NewSize.Height, CardsCollapseWidthThreshold);
            }

            bool compact = e.NewSize.Width < CompactWidthThreshold;
            // Column widths are reset only when crossing the threshold, so user-resized columns
            // survive ordinary resizes.
            if (compact == IsCompact) return;
            IsCompact = compact;

            NameColumn.Width = new DataGridLength(compact ? 180 : 200);
            EmailColumn.Width = new DataGridLength(compact ? 100 : 160);
            AddressColumn.Width = new DataGridLength(compact ? 100 : 160);
            NoteColumn.Width = new DataGridLength(compact ? 70 : 140);
            // A fixed 220 keeps the row of buttons from widening the grid; Auto lets it size to
            // content when space allows.
            ActionsColumn.Width = compact
                ? new DataGridLength(220)
                : DataGridLength.Auto;
        }
    }
}
