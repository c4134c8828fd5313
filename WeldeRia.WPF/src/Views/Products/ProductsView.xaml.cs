/*
 * Code-behind for the products grid that adapts its layout to the control's size and starts data
 * loading once the control is loaded. On load and on each resize,
 * InsightCardsLayout.ShouldCollapse gets the size and a 1900 threshold and sets whether the cards
 * collapse. Below 1300 wide, the wholesale and cost columns hide and the name column stretches.
 */
using System.Windows;
using System.Windows.Controls;
using WeldeRia.WPF.Converters;
using WeldeRia.WPF.ViewModels.Products;

namespace WeldeRia.WPF.Views.Products {
    public partial class ProductsView : UserControl {
        private const double CardsCollapseWidthThreshold = 1900.0;
        private const double SecondaryColumnsWidthThreshold = 1300.0;

        public ProductsView() {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e) {
            if (DataContext is ProductsViewModel vm) {
                vm.AreCardsCollapsed = InsightCardsLayout.ShouldCollapse(
                    ActualWidth, ActualHeight, CardsCollapseWidthThreshold);

                // Each load is awaited, so categories, then products, then card data run one after
                // another.
                await vm.LoadCategories();
                await vm.LoadProducts();
                await vm.LoadCardsData();
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (DataContext is ProductsViewModel vm) {
                vm.AreCardsCollapsed = InsightCardsLayout.ShouldCollapse(
                    e.NewSize.Width, e.NewSize.Height, CardsCollapseWidthThreshold);
            }

            bool isNarrow = e.NewSize.Width < SecondaryColumnsWidthThreshold;
            WholesalePriceColumn.Visibility = isNarrow ? Visibility.Collapsed : Visibility.Visible;
            // With no ProductsViewModel as DataContext, cost is treated as viewable, so only width
            // decides.
            bool canViewCost = DataContext is not ProductsViewModel viewModel || viewModel.CanViewCost;
            CostPriceColumn.Visibility = (isNarrow || !canViewCost)
                ? Visibility.Collapsed
                : Visibility.Visible;
            // At width 1299 the name column takes the remaining space as a star width. At 1300 it
            // is a fixed 220.
            NameColumn.Width = isNarrow
                ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : new DataGridLength(220);
        }
    }
}
