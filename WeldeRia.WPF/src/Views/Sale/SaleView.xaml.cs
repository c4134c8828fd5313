/*
 * Code-behind for the sale screen that adapts the layout to the window and steers keyboard focus
 * around the search box. On each resize the product gallery works out a card size and column
 * count, and the cart column picks one of two widths. The category strip and the receipt tab strip
 * scroll sideways by wheel or buttons and show edge buttons only where more content lies. Loaded
 * subscribes to the view model's focus requests and tab changes and Unloaded detaches them. Most
 * actions end by sending the caret back to the search box, often deferred through the Dispatcher
 * so other focus changes run first.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WeldeRia.WPF.ViewModels.Sale;

namespace WeldeRia.WPF.Views.Sale;

public partial class SaleView : UserControl
{
    /// <summary>
    /// Set by a price menu item just before the menu closes, and read and cleared by the deferred
    /// PriceMenu_Closed callback, so a chosen item does not trigger a second FocusSearch.
    /// </summary>
    private bool _priceMenuItemChosen;

    public static readonly DependencyProperty CardWidthProperty =
        DependencyProperty.Register(
            nameof(CardWidth),
            typeof(double),
            typeof(SaleView),
            new PropertyMetadata(200D));

    public static readonly DependencyProperty CardHeightProperty =
        DependencyProperty.Register(
            nameof(CardHeight),
            typeof(double),
            typeof(SaleView),
            new PropertyMetadata(223D));

    public static readonly DependencyProperty GalleryItemSizeProperty =
        DependencyProperty.Register(
            nameof(GalleryItemSize),
            typeof(Size),
            typeof(SaleView),
            new PropertyMetadata(new Size(212D, 235D)));

    private const double PreferredCardWidth = 215D;
    private const double CardGutter = 12D;
    private const double MinimumCardWidth = 160D;
    private const double MaximumCardWidth = 300D;
    private const double PictureAspect = 0.75;
    private const double CardPictureInset = 12D;
    private const double CardHeightBesidesPicture = 77D;
    private const double ScrollBarAllowance = 18D;
    private const int MinimumColumns = 2;

    private const double CategoryEdgeWidth = 64D;
    private const double CategoryPageShare = 0.75;

    private const double TabStep = 120D;

    // Width of the cart column; it opens a bit narrower below this window width.
    private const double NarrowScreenWidth = 1180D;

    private const double CartWidth = 440D;
    private const double NarrowCartWidth = 400D;

    /// <summary>
    /// Private animation target: ScrollViewer.HorizontalOffset is read-only, so ScrollCategoriesTo
    /// animates this property and its change callback forwards each value to
    /// ScrollToHorizontalOffset.
    /// </summary>
    private static readonly DependencyProperty CategoryOffsetProperty =
        DependencyProperty.Register(
            "CategoryOffset",
            typeof(double),
            typeof(SaleView),
            new PropertyMetadata(0D, static (d, e) =>
                ((SaleView)d).CategoryScroller.ScrollToHorizontalOffset((double)e.NewValue)));

    public SaleView()
    {
        InitializeComponent();
        Focusable = true;
    }

    private SaleViewModel? ViewModel => DataContext as SaleViewModel;

    /// <summary>
    /// A ContextMenu lives in its own popup tree and does not inherit the button's DataContext, so
    /// it is copied over; the menu items then get the sale line as their DataContext.
    /// </summary>
    private void PriceMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.DataContext = button.DataContext;
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void PriceMenu_Closed(object sender, RoutedEventArgs e)
    {
        // Closing the menu without a choice returns the caret to the
        // searchbar; a chosen item has already done so (ChoosePriceMenuItem).
        Dispatcher.InvokeAsync(() =>
        {
            if (_priceMenuItemChosen)
            {
                _priceMenuItemChosen = false;
                return;
            }

            FocusSearch();
        }, DispatcherPriority.Input);
    }

    private void ChangePrice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: ProductToSaleItem line })
        {
            ChoosePriceMenuItem();
            ViewModel?.ChangePriceCommand.Execute(line);
        }
    }

    private void GiveDiscount_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: ProductToSaleItem line })
        {
            ChoosePriceMenuItem();
            ViewModel?.EditLineDiscountCommand.Execute(line);
        }
    }

    private void ChoosePriceMenuItem()
    {
        _priceMenuItemChosen = true;
        SearchTextBox.Focus();
    }
    public double CardWidth
    {
        get { return (double)GetValue(CardWidthProperty); }
        private set { SetValue(CardWidthProperty, value); }
    }

    public double CardHeight
    {
        get { return (double)GetValue(CardHeightProperty); }
        private set { SetValue(CardHeightProperty, value); }
    }

    public Size GalleryItemSize
    {
        get { return (Size)GetValue(GalleryItemSizeProperty); }
        private set { SetValue(GalleryItemSizeProperty, value); }
    }

    /// <summary>
    /// The scroll bar allowance is taken off the width first, and a zero or negative size (e.g.
    /// while collapsed) leaves the last sizes unchanged.
    /// </summary>
    private void CatalogGallery_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var availableWidth = e.NewSize.Width - ScrollBarAllowance;
        if (availableWidth <= 0 || e.NewSize.Height <= 0)
        {
            return;
        }

        // Pick the row count that best fills the height at the preferred
        // card size, while keeping the two-column minimum across it.
        var rows = Math.Max(1, (int)Math.Round(e.NewSize.Height / (CardHeightFor(PreferredCardWidth) + CardGutter), MidpointRounding.AwayFromZero));
        // Worked example at 1000×700: the preferred card is 229.25 high, plus the 12 gutter is
        // 241.25; 700/241.25 ≈ 2.9 rounds to 3 rows, so each card may be floor(700/3) − 12 = 221
        // high.
        var height = Math.Floor(e.NewSize.Height / rows) - CardGutter;

        // Continuing the example, a 221 high card gives width (221 − 77)/0.75 + 12 = 204, inside
        // the 160–300 range.
        var width = Math.Floor(Math.Clamp(CardWidthFor(height),
            MinimumCardWidth, MaximumCardWidth));
        // Caps the width so at least two columns fit: with 982 available, floor(982/2) − 12 = 479,
        // so 204 stands. If this cap falls below 160, the minimum wins and fewer than two columns
        // may fit.
        var maxWidth = Math.Floor(availableWidth / MinimumColumns) - CardGutter;
        if (width > maxWidth)
        {
            width = Math.Max(MinimumCardWidth, maxWidth);
        }

        // Height is recomputed from the final width so the picture keeps its proportion; 204 gives
        // 221. Columns are floor(982/216) = 4, never below 1.
        height = Math.Ceiling(CardHeightFor(width));
        var columns = Math.Max(1, (int)Math.Floor(availableWidth / (width + CardGutter)));

        CardWidth = width;
        CardHeight = height;
        // Each gallery slot takes an equal share of the width (floor(982/4) = 245) so spare space
        // spreads across the columns; slot height adds the gutter back (233).
        GalleryItemSize = new Size(
            Math.Floor(availableWidth / columns),
            height + CardGutter);
    }

    /// <summary>
    /// Height follows width: the picture is 0.75 of its inset width high, plus the fixed rest of
    /// the card. CardWidthFor is its exact inverse.
    /// </summary>
    private static double CardHeightFor(double width)
        => (width - CardPictureInset) * PictureAspect + CardHeightBesidesPicture;

    private static double CardWidthFor(double height)
        => (height - CardHeightBesidesPicture) / PictureAspect + CardPictureInset;

    private void CategoryScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        var offset = CategoryScroller.HorizontalOffset;
        // The 0.5 tolerance keeps fractional offsets near either end from leaving an edge button
        // shown.
        CategoriesBackEdge.Visibility = offset > 0.5 ? Visibility.Visible : Visibility.Collapsed;
        CategoriesForwardEdge.Visibility = offset < CategoryScroller.ScrollableWidth - 0.5
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Each click moves three quarters of the visible width, so part of the previous view stays on
    /// screen; ScrollCategoriesTo clamps the target.
    /// </summary>
    private void CategoriesBack_Click(object sender, RoutedEventArgs e)
        => ScrollCategoriesTo(
            CategoryScroller.HorizontalOffset
            - CategoryScroller.ViewportWidth * CategoryPageShare);

    private void CategoriesForward_Click(object sender, RoutedEventArgs e)
        => ScrollCategoriesTo(
            CategoryScroller.HorizontalOffset
            + CategoryScroller.ViewportWidth * CategoryPageShare);

    /// <summary>
    /// When nothing overflows, the wheel is left unhandled so it reaches the enclosing scroller.
    /// </summary>
    private void CategoryScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (CategoryScroller.ScrollableWidth <= 0)
        {
            return;
        }

        // Delta is negative when the wheel turns down, so one notch down (−120) moves the strip
        // 120 to the right.
        CategoryScroller.ScrollToHorizontalOffset(CategoryScroller.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void CategoryScroller_ManipulationBoundaryFeedback(
        object sender, ManipulationBoundaryFeedbackEventArgs e)
    {
        // Scrolling a ScrollViewer by dragging can push past its edge; the
        // boundary feedback for that would otherwise make the window bounce.
        e.Handled = true;
    }

    private void CategoryChips_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryChips.SelectedItem is not { } selected)
        {
            return;
        }

        // The container may not exist yet or not be laid out; the selection is then left where it
        // is.
        var container = CategoryChips.ItemContainerGenerator.ContainerFromItem(selected)
            as FrameworkElement;
        if (container is null || !container.IsLoaded)
        {
            return;
        }

        // Keep the chosen chip in view, clear of the edge buttons.
        var position = container.TransformToAncestor(CategoryChips).Transform(new Point(0, 0));
        var left = position.X - CategoryEdgeWidth;
        var right = position.X + container.ActualWidth + CategoryEdgeWidth;
        var viewportLeft = CategoryScroller.HorizontalOffset;
        var viewportRight = CategoryScroller.ViewportWidth;
        // Example with offset 100 and viewport 500: a chip at X = 80, width 90, has left 16 and
        // scrolls to 16; a chip at X = 560 has right 714 > 600 and scrolls to 714 − 500 = 214.
        if (left < viewportLeft)
        {
            ScrollCategoriesTo(left);
        }
        else if (right > viewportLeft + viewportRight)
        {
            ScrollCategoriesTo(right - viewportRight);
        }
    }

    private void ScrollCategoriesTo(double target)
    {
        // Glide to the target.
        var mover = new DoubleAnimation(
            CategoryScroller.HorizontalOffset,
            Math.Clamp(target, 0D, CategoryScroller.ScrollableWidth),
            TimeSpan.FromMilliseconds(250))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // Starting a new animation replaces a running one, beginning from the current offset, so
        // repeated clicks do not fight each other.
        BeginAnimation(CategoryOffsetProperty, mover);
    }

    /// <summary>
    /// Same edge-button rule as the category strip, but the tab buttons step a fixed 120 without
    /// animation.
    /// </summary>
    private void TabScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        var offset = TabScroller.HorizontalOffset;
        TabsBack.Visibility = offset > 0.5 ? Visibility.Visible : Visibility.Collapsed;
        TabsForward.Visibility = offset < TabScroller.ScrollableWidth - 0.5
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void TabsBack_Click(object sender, RoutedEventArgs e)
        => TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset - TabStep);

    private void TabsForward_Click(object sender, RoutedEventArgs e)
        => TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset + TabStep);

    private void TabScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (TabScroller.ScrollableWidth <= 0)
        {
            return;
        }

        TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void Tabs_CollectionChanged(
        object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Once the strip has laid out, bring the current tab into view
        // so a new or a switched receipt is visibly the one in front.
        Dispatcher.InvokeAsync(() =>
        {
            // Runs at Loaded priority, after the strip has created containers for added tabs; a
            // tab without a container yet is skipped.
            var current = ViewModel?.Tabs.FirstOrDefault(tab => tab.IsCurrent);
            if (current is not null
                && TabStrip.ItemContainerGenerator.ContainerFromItem(current)
                    is FrameworkElement container)
            {
                container.BringIntoView();
            }
        }, DispatcherPriority.Loaded);
    }

    private void SaleView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 1180 wide the cart uses 400 instead of 440; the width is only reassigned when it
        // differs, which avoids a needless grid relayout.
        var width = e.NewSize.Width < NarrowScreenWidth ? NarrowCartWidth : CartWidth;
        if (CartColumn.Width.Value != width)
        {
            CartColumn.Width = new GridLength(width);
        }
    }

    private void SaleView_Loaded(object sender, RoutedEventArgs e)
    {
        // Without a SaleViewModel as DataContext nothing is subscribed, and Unloaded is not hooked
        // either.
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        viewModel.FocusSearchRequested += FocusSearch;
        viewModel.FocusResultsRequested += FocusResults;
        viewModel.Tabs.CollectionChanged += Tabs_CollectionChanged;
        Unloaded += OnUnloaded;

        FocusSearch();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again if the view is re-parented; never let
        // the handler accumulate.
        Unloaded -= OnUnloaded;

        if (ViewModel is { } viewModel)
        {
            viewModel.FocusSearchRequested -= FocusSearch;
            viewModel.FocusResultsRequested -= FocusResults;
            viewModel.Tabs.CollectionChanged -= Tabs_CollectionChanged;
        }
    }

    /// <summary>
    /// Both calls are needed: the immediate one covers the normal case, the deferred one runs after
    /// pending input work and also selects the text so typing replaces the old query.
    /// </summary>
    private void FocusSearch()
    {
        // Some controls change focus themselves while this view loads
        // (the virtualizing gallery among them), which silently undoes a
        // single Focus() the instant the tab is opened; a moment later sets
        // it again for that case.
        SearchTextBox.Focus();
        Dispatcher.InvokeAsync(
            () =>
            {
                SearchTextBox.Focus();
                SearchTextBox.SelectAll();
            },
            DispatcherPriority.Input);
    }

    private void ReturnCaretAfterClick(object sender, MouseButtonEventArgs e)
    {
        // PreviewMouseLeftButtonUp fires while the ButtonBase still has
        // mouse capture; the search box can only take keyboard focus once
        // that capture is released, which the click's completion does.
        Dispatcher.InvokeAsync(FocusSearch, DispatcherPriority.Input);
    }

    /// <summary>
    /// Called through the view model's FocusResultsRequested event; which catalog view is shown
    /// decides between the gallery and the grid.
    /// </summary>
    private void FocusResults()
    {
        // The results may still be rebuilding when this is requested,
        // so focus them once that work has run.
        Dispatcher.InvokeAsync(() =>
        {
            if (ViewModel?.IsGalleryViewActive == true)
            {
                FocusFirstCard();
            }
            else
            {
                FocusFirstRow();
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// UpdateLayout makes the gallery create its visible containers now; the loop stops at the
    /// first index without a container or at the first card that accepts focus.
    /// </summary>
    private void FocusFirstCard()
    {
        CatalogGallery.UpdateLayout();
        for (var index = 0; index < CatalogGallery.Items.Count; index++)
        {
            if (CatalogGallery.ItemContainerGenerator.ContainerFromIndex(index)
                is not UIElement container)
            {
                return;
            }

            if (container.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Selecting row 0 and making its first cell current, then scrolling and laying out, ensures
    /// the row container exists before its cell is looked up.
    /// </summary>
    private void FocusFirstRow()
    {
        if (CatalogList.Items.Count == 0)
        {
            return;
        }

        var item = CatalogList.Items[0];
        CatalogList.SelectedIndex = 0;
        CatalogList.CurrentCell = new DataGridCellInfo(item, CatalogList.Columns[0]);
        CatalogList.ScrollIntoView(item);
        CatalogList.UpdateLayout();

        if (CatalogList.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow row
            && CatalogList.Columns[0].GetCellContent(row)?.Parent is DataGridCell cell)
        {
            // Focus the first cell so the arrow keys move through the rows.
            cell.Focus();
        }
    }

    private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        // Other keys fall through so they type into the box as usual.
        switch (e.Key)
        {
            case Key.Return:
                viewModel.SubmitSearchCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Down:
                viewModel.GoToResultsCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape:
                viewModel.ClearSearchCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    private void CatalogList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled at the preview stage so the grid does not move down
        // a row on Enter.
        if (e.Key == Key.Return && ViewModel is { } viewModel)
        {
            // A selection that is not a catalog item passes null to the command.
            viewModel.AddToCartCommand.Execute(CatalogList.SelectedItem as SaleCatalogItem);
            e.Handled = true;
        }
    }

    private void CatalogRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only rows bound to a catalog item add anything; any other sender is ignored.
        if (sender is DataGridRow { Item: SaleCatalogItem item } && ViewModel is { } viewModel)
        {
            viewModel.AddToCartCommand.Execute(item);
        }
    }

    private void QuantityTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape both end quantity editing by returning to the search box and are
        // swallowed so they do nothing else.
        if (e.Key is not (Key.Return or Key.Escape))
        {
            return;
        }

        FocusSearch();
        e.Handled = true;
    }

    /// <summary>
    /// Rejects any text input with a non-digit, e.g. "7" is accepted while "7a" or "-" is blocked.
    /// </summary>
    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var regex = new Regex("[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }
    /// <summary>
    /// Deferred so the customer search box, shown once the general customer option is cleared, can
    /// take focus after the toggle finishes.
    /// </summary>
    private void GeneralCustomerToggleButton_Unchecked(object sender, RoutedEventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            CustomerSearchTextBox.Focus();
            CustomerSearchTextBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void GeneralCustomerToggleButton_PreviewMouseLeftButtonUp(
        object sender,
        MouseButtonEventArgs e)
    {
        var toggle = (ToggleButton)sender;
        // Deferred past the click, which changes IsChecked after this preview event; only if the
        // toggle ends up checked does the caret go back to product search.
        Dispatcher.InvokeAsync(() =>
        {
            if (toggle.IsChecked == true)
            {
                FocusSearch();
            }
        }, DispatcherPriority.Input);
    }

    private void CustomerSearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape always closes the suggestions and is swallowed, even when the popup is already
        // closed.
        if (e.Key == Key.Escape)
        {
            ViewModel?.DismissCustomerSuggestionsCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // The remaining keys only matter while suggestions are shown; otherwise they act on the
        // text as usual.
        if (!CustomerSuggestionsPopup.IsOpen ||
            CustomerSuggestionsListBox.Items.Count == 0)
        {
            return;
        }

        // With no selection, the first suggestion is selected so Enter picks it and Down has a row
        // to move to.
        if (CustomerSuggestionsListBox.SelectedIndex < 0)
        {
            CustomerSuggestionsListBox.SelectedIndex = 0;
        }

        if (e.Key == Key.Return)
        {
            ViewModel?.SelectCustomerCommand.Execute(CustomerSuggestionsListBox.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key == Key.Down)
        {
            // Laying out first makes sure the selected item's container exists; Down then moves
            // keyboard focus into the list, and is left unhandled if no container is found.
            CustomerSuggestionsListBox.UpdateLayout();
            if (CustomerSuggestionsListBox.ItemContainerGenerator.ContainerFromIndex(
                    CustomerSuggestionsListBox.SelectedIndex)
                is ListBoxItem container)
            {
                container.Focus();
                e.Handled = true;
            }
        }
    }
}
