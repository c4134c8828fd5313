using System.Collections.ObjectModel;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.ViewModels.Sale;

namespace WeldeRia.WPF.Stores;

/// <summary>
/// The active sale's shopping cart, with its running totals, discount and customer. Held for the
/// whole run, like <see cref="SaleScreenStore"/>, so the lines outlive any one instance of the
/// sale screen.
/// </summary>
public class SaleCartStore
{
    public ObservableCollection<ProductToSaleItem> Lines { get; } = new();

    public Customer? SelectedCustomer { get; private set; }
    public int? SelectedCustomerId { get; private set; }
    public bool IsGeneralCustomer { get; private set; } = true;
    public decimal TotalSalePrice { get; private set; }

    /// <summary>
    /// Before <see cref="Discount"/>. <see cref="TotalSalePrice"/> is what is owed; this is what the
    /// lines were worth.
    /// </summary>
    public decimal Subtotal { get; private set; }

    /// <summary>The sale-wide discount, null when there is none. See <see cref="SaleDiscount"/>.</summary>
    public SaleDiscount? Discount { get; private set; }

    /// <summary>The total knocked off the whole order. Zero when <see cref="Discount"/> is null.</summary>
    public decimal DiscountAmount { get; private set; }

    /// <summary>What per-line markdowns plus <see cref="DiscountAmount"/> came off the sticker prices.</summary>
    public decimal Savings => Lines.Sum(line => line.LineDiscountAmount) + DiscountAmount;

    /// <summary>
    /// A target-total discount that was dropped because the subtotal it was applied against changed.
    /// Raised after <see cref="Changed"/>.
    /// </summary>
    public event Action<SaleDiscount>? DiscountDropped;

    public bool IsEmpty => Lines.Count == 0;

    /// <summary>The ticket this cart was loaded from, if any.</summary>
    public int? TicketId { get; private set; }
    public string? TicketName { get; private set; }

    public void SetTicket(int id, string name)
    {
        TicketId = id;
        TicketName = name;
    }

    public void ForgetTicket()
    {
        TicketId = null;
        TicketName = null;
    }

    private readonly HashSet<int> _soldWithoutStock = [];

    /// <summary>
    /// The products the cashier confirmed may be sold on zero stock, for the rest of this sale.
    /// Cleared with the rest of the cart, see <see cref="Clear"/>.
    /// </summary>
    public IReadOnlySet<int> SoldWithoutStock => _soldWithoutStock;

    public void ConfirmSellingWithoutStock(int productId) => _soldWithoutStock.Add(productId);

    public event Action? Changed;

    public SaleCartStore()
    {
        // Every add, remove or clear of a line recalculates the totals, so callers never call
        // Recalculate after Add or Remove.
        Lines.CollectionChanged += OnLinesChanged;
    }

    private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Recalculate();
    }

    public void Recalculate()
    {
        // Public so a line edited in place, such as a quantity change that leaves the collection
        // unchanged, can still refresh the totals.
        Subtotal = Lines.Sum(line => line.LineTotal);

        // A discount applies only while there is a sale for it to act on, so an emptied cart
        // never carries it over to the next sale.
        SaleDiscount? droppedDiscount = null;

        // An emptied cart drops any discount silently; DiscountDropped is raised only when a
        // target total is pulled from a cart that still has lines.
        if (Discount is not null && Lines.Count == 0)
        {
            Discount = null;
        }
        else if (Discount is { Kind: SaleDiscountKind.TotalToCharge } active && Subtotal != _subtotalWhenDiscounted)
        {
            // A target total was worked out of the subtotal at the moment it was applied; once
            // the lines change under it, it is dropped off the cart. A percentage follows them.
            Discount = null;
            droppedDiscount = active;
        }

        DiscountAmount = Discounts.SaleDiscountAmount(Subtotal, Discount);
        TotalSalePrice = Subtotal - DiscountAmount;

        // Changed fires before DiscountDropped, so a handler of the drop already sees the totals
        // without the discount.
        Changed?.Invoke();

        if (droppedDiscount is not null)
        {
            DiscountDropped?.Invoke(droppedDiscount);
        }
    }

    /// <summary>Who authorised <see cref="Discount"/>, null while nobody had to.</summary>
    public int? DiscountAuthorizedById { get; private set; }

    public void NoteDiscountAuthorizedBy(int? userId)
    {
        // A null never erases an earlier authoriser; only Clear resets it.
        if (userId is not null)
        {
            DiscountAuthorizedById = userId;
        }
    }

    /// <summary>
    /// The subtotal <see cref="Discount"/> was applied against, for telling a change that leaves it
    /// intact apart from one that should pull it. Only a target total is subtotal-relative,
    /// see <see cref="Recalculate"/>.
    /// </summary>
    private decimal _subtotalWhenDiscounted;

    public void SetDiscount(SaleDiscount discount)
    {
        Discount = discount;
        // Read before Recalculate, so the target-total check compares against the subtotal at this
        // moment and does not drop the discount it just set.
        _subtotalWhenDiscounted = Lines.Sum(line => line.LineTotal);
        Recalculate();
    }

    /// <summary>Whether a line for the product is already in the cart.</summary>
    public bool Contains(int productId) => Lines.Any(line => line.ProductId == productId);

    /// <summary>
    /// Miscellaneous lines each get their own id here so they can coexist in the same list as
    /// catalogue products and be told apart from them. Always negative, so it can never collide
    /// with a real product id.
    /// </summary>
    private int _lastMiscellaneousKey;

    /// <summary>
    /// Counts down from zero: -1, -2, -3 and so on. It is not reset by Clear, so keys stay unique
    /// for the whole run.
    /// </summary>
    public int NextMiscellaneousKey() => --_lastMiscellaneousKey;

    public void Add(ProductToSaleItem line) => Lines.Add(line);

    public void Remove(ProductToSaleItem line) => Lines.Remove(line);

    public void SetGeneralCustomer(bool isGeneral)
    {
        if (IsGeneralCustomer == isGeneral)
        {
            return;
        }

        IsGeneralCustomer = isGeneral;

        // Leaving the general customer clears the selection, so a specific customer has to be
        // picked next.
        if (!isGeneral)
        {
            SelectedCustomer = null;
            SelectedCustomerId = null;
        }

        Changed?.Invoke();
    }

    public void SetCustomer(Customer customer)
    {
        // Reference equality: a different instance of the same customer still replaces it and
        // raises Changed.
        if (SelectedCustomer == customer)
        {
            return;
        }

        SelectedCustomer = customer;
        // The null check guards a null passed in despite the non-nullable parameter, which then
        // clears the id.
        SelectedCustomerId = customer?.Id;
        Changed?.Invoke();
    }

    /// <summary>
    /// Brings every catalogue line up to date with its product, removes lines whose product is
    /// gone or inactive, then recalculates once rather than once per line. Miscellaneous lines are
    /// left as they are.
    /// </summary>
    /// <param name="currentProducts">Every product on file right now, keyed by id.</param>
    /// <returns>
    /// Which product names were taken off the cart, which had something about them corrected, and
    /// the review of deleted products and price changes, see <see cref="CartCatalogRefreshResult"/>.
    /// </returns>
    public CartCatalogRefreshResult RefreshProducts(IReadOnlyDictionary<int, CartProductSnapshot> currentProducts)
    {
        ArgumentNullException.ThrowIfNull(currentProducts);

        var removedByDeactivation = new List<string>();
        var updatedNames = new List<string>();
        var deletedWithoutReplacement = new List<string>();
        var deletedReplacedWithStock = new List<string>();
        var priceChanges = new List<PriceChange>();

        // Iterates over a copy because lines are removed during the loop. Each removal also
        // triggers Recalculate through CollectionChanged.
        foreach (var line in Lines.ToList())
        {
            if (line.IsMiscellaneous)
            {
                continue;
            }

            if (currentProducts.TryGetValue(line.ProductId, out var snapshot) && snapshot.IsActive)
            {
                var oldUnitPrice = line.Product.UnitPrice;

                // Checks the existing price before a second condition reads it, because
                // RefreshProduct can overwrite the price.
                if (line.RefreshProduct(snapshot))
                {
                    updatedNames.Add(snapshot.ProductName);
                }

                // A line whose price the cashier set by hand keeps it, so a catalogue price move
                // on it is not reported.
                if (!line.HasChangedPrice && snapshot.UnitPrice != oldUnitPrice)
                {
                    priceChanges.Add(new PriceChange(snapshot.ProductName, oldUnitPrice, snapshot.UnitPrice));
                }
            }
            else
            {
                removedByDeactivation.Add(line.ProductName);

                // Still on file but inactive counts as replaced; absent from the dictionary counts
                // as deleted outright.
                if (currentProducts.ContainsKey(line.ProductId))
                {
                    deletedReplacedWithStock.Add(line.ProductName);
                }
                else
                {
                    deletedWithoutReplacement.Add(line.ProductName);
                }

                Lines.Remove(line);
            }
        }

        // Runs once more after the loop, so product refreshes that removed no line still update
        // the totals.
        Recalculate();

        return new CartCatalogRefreshResult(
            RemovedProductNames: removedByDeactivation,
            UpdatedProductNames: updatedNames,
            Review: new TicketReview(deletedWithoutReplacement, deletedReplacedWithStock, priceChanges));
    }

    /// <summary>Replaces the selected customer without touching its id or raising <see cref="Changed"/>.</summary>
    public void RebindCustomer(Customer customer)
    {
        // The id is left alone, so this is meant for a reloaded copy of the same customer.
        SelectedCustomer = customer;
    }

    public void Clear()
    {
        SelectedCustomer = null;
        SelectedCustomerId = null;
        IsGeneralCustomer = true;
        // Everything is reset before Lines.Clear, so the Recalculate it triggers sees an empty
        // cart with no discount. TicketId, TicketName and the miscellaneous counter are kept.
        _soldWithoutStock.Clear();
        Discount = null;
        DiscountAuthorizedById = null;
        Lines.Clear();
    }
}
