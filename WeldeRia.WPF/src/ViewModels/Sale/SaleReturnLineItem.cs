using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Queries.Returns;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// One line as the cashier sees it: what was sold, what is still left to return, and how
/// much of that this return takes.
///
/// Selecting a line turns on its quantity: the whole remainder for a bulk sale (the line
/// was sold by weight, it comes back by weight), and for a unit sale the remainder as a
/// starting point, where the number can be typed. The return to stock defaults to yes
/// and is switched off separately.
/// </summary>
public partial class SaleReturnLineItem : ObservableObject
{
    private readonly ReturnableLine _line;
    private readonly Action _changed;
    private readonly decimal? _saleDiscountPercentage;
    private readonly string _mainSymbol;

    private static IFormatProvider Culture
    {
        get { return CultureInfo.CurrentCulture; }
    }

    public SaleReturnLineItem(
        ReturnableLine line,
        Action changed,
        decimal? saleDiscountPercentage = null,
        string? mainSymbol = null)
    {
        // Without an explicit symbol, the line formats money with the application's main currency
        // symbol.
        _mainSymbol = mainSymbol ?? MoneyDisplayService.MainSymbol;
        _line = line;
        _changed = changed;
        _saleDiscountPercentage = saleDiscountPercentage;
        // Assigns the backing field directly, so OnQuantityChanged does not run and the owner's
        // callback is not invoked while the line is still being constructed.
        quantity = line.Remaining;
    }

    public int SaleDetailId
    {
        get { return _line.SaleDetailId; }
    }

    public string ProductName
    {
        get { return _line.ProductName; }
    }

    public bool IsBulk
    {
        get { return _line.IsBulk; }
    }

    public bool IsUnit
    {
        get { return !_line.IsBulk; }
    }

    public bool TracksStock
    {
        get { return _line.TracksStock; }
    }

    public decimal Remaining
    {
        get { return _line.Remaining; }
    }

    public bool CanReturn
    {
        get { return Remaining > 0m; }
    }

    public string SoldText
    {
        get { return QuantityInput.Render(_line.Quantity, Culture); }
    }

    public string RemainingText
    {
        get { return QuantityInput.Render(Remaining, Culture); }
    }

    public string ReturnedText
    {
        get
        {
            // With nothing returned yet the text is empty, which also makes HasReturnedText false
            // so the label is hidden.
            if (_line.ReturnedQuantity <= 0m) return string.Empty;

            return CanReturn
                ? "Ya devolvió " + QuantityInput.Render(_line.ReturnedQuantity, Culture)
                : "Ya se devolvió todo";
        }
    }

    public bool HasReturnedText
    {
        get { return ReturnedText.Length > 0; }
    }

    /// <summary>A bulk line comes back whole, with its own measuring unit — there is no quantity to type.</summary>
    public bool IsQuantityEditable
    {
        get { return IsSelected && IsUnit; }
    }

    /// <summary>What this line's "return" quantity comes to right now.</summary>
    public decimal QuantityToReturn
    {
        // A bulk line always takes its whole remainder whatever Quantity holds; for a unit line a
        // cleared input (null) counts as zero.
        get { return IsBulk ? Remaining : Quantity ?? 0m; }
    }

    /// <summary>Why taking this quantity is not allowed, when it isn't.</summary>
    public string? Problem
    {
        get
        {
            // An unselected line reports no problem, so a stale or empty quantity on it never
            // blocks the return.
            if (!IsSelected) return null;

            return SaleReturns.DescribeQuantityProblem(IsBulk, Quantity, Remaining, Culture);
        }
    }

    public bool HasProblem
    {
        get { return Problem is not null; }
    }

    public decimal Refund
    {
        get
        {
            // An unselected line or an invalid quantity refunds nothing, so the sale total never
            // includes a quantity the cashier cannot actually take back.
            if (!IsSelected || Problem is not null) return 0m;

            return SaleReturns.LineRefund(
                _line.Value,
                _line.Quantity,
                _line.ReturnedQuantity,
                _line.RefundedAmount,
                QuantityToReturn);
        }
    }

    public string RefundText
    {
        get
        {
            if (!IsSelected || Problem is not null) return string.Empty;

            return Money(Refund);
        }
    }

    private string Money(decimal amount)
    {
        return ForeignMoney.MainText(_mainSymbol, amount, Culture);
    }

    /// <summary>What is being taken back, before the line's and the sale's discounts reduce it.</summary>
    private RefundBreakdown Breakdown
    {
        get
        {
            // Recomputed against the refund above so the steps always add up to it.
            return SaleReturns.BreakDown(
                _line.Value,
                _line.LineDiscount,
                _line.SaleDiscountShare,
                _line.Quantity,
                QuantityToReturn,
                Refund,
                0m);
        }
    }

    /// <summary>What is taken back before any discount is subtracted.</summary>
    public string BeforeText
    {
        get
        {
            // The breakdown appears only alongside a refund and only when it has steps beyond the
            // final amount; otherwise the refund alone is shown.
            if (RefundText.Length == 0 || !Breakdown.HasSteps) return string.Empty;

            return Money(Breakdown.Before);
        }
    }

    public bool HasBeforeText
    {
        get { return BeforeText.Length > 0; }
    }

    /// <summary>
    /// The same arithmetic, step by step, when the cashier puts their cursor on the
    /// refund: what was taken back, each discount's share leaving it, and what remains.
    /// </summary>
    public IReadOnlyList<RefundStep> RefundSteps
    {
        get
        {
            // The steps follow the visibility of the "before" amount, so the tooltip is empty
            // exactly when that amount is hidden.
            if (!HasBeforeText) return Array.Empty<RefundStep>();

            var breakdown = Breakdown;
            // Shows "quantity × price" only when that product, rounded as money, matches the
            // breakdown's starting amount; when it doesn't, the row is labelled "Precio" so the
            // label never disagrees with the amount beside it.
            var baseLabel = SalePricing.RoundMoney(QuantityToReturn * _line.Price) == breakdown.Before
                ? QuantityInput.Render(QuantityToReturn, Culture) + " × " + Money(_line.Price)
                : "Precio";

            var steps = new List<RefundStep>
            {
                new(baseLabel, Money(breakdown.Before), false)
            };

            // Zero-amount discounts are skipped, so only discounts that really reduce this refund
            // are listed.
            if (breakdown.LineDiscount > 0m)
            {
                steps.Add(new RefundStep(
                    Discounts.LineLabel(_line.DiscountPercentage, _line.DiscountName, _line.IsBulk, Culture),
                    "−" + Money(breakdown.LineDiscount),
                    false));
            }

            if (breakdown.SaleDiscount > 0m)
            {
                steps.Add(new RefundStep(
                    _saleDiscountPercentage is decimal percentage
                        ? Discounts.SaleLabel(percentage, null, Culture)
                        : "Su parte del descuento general",
                    "−" + Money(breakdown.SaleDiscount),
                    false));
            }

            if (breakdown.CashRounding != 0m)
            {
                steps.Add(new RefundStep(
                    "Redondeo",
                    breakdown.CashRounding < 0m ? "−" + Money(-breakdown.CashRounding) : "+" + Money(breakdown.CashRounding),
                    false));
            }

            steps.Add(new RefundStep("Se devuelve", Money(breakdown.Refund), true));

            return steps;
        }
    }

    /// <summary>
    /// Sets the line to everything that is left of it and selects it.
    /// </summary>
    public void SelectEverything()
    {
        // A fully returned line stays unselected here, so it never enters the return with a zero
        // remainder.
        if (!CanReturn) return;

        Quantity = Remaining;
        IsSelected = true;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    [NotifyPropertyChangedFor(nameof(Refund))]
    [NotifyPropertyChangedFor(nameof(RefundText))]
    [NotifyPropertyChangedFor(nameof(BeforeText))]
    [NotifyPropertyChangedFor(nameof(HasBeforeText))]
    [NotifyPropertyChangedFor(nameof(RefundSteps))]
    [NotifyPropertyChangedFor(nameof(IsQuantityEditable))]
    private bool isSelected;

    /// <summary>What to give back, in the product's measuring unit. Only consulted for a unit sale.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    [NotifyPropertyChangedFor(nameof(Refund))]
    [NotifyPropertyChangedFor(nameof(RefundText))]
    [NotifyPropertyChangedFor(nameof(BeforeText))]
    [NotifyPropertyChangedFor(nameof(HasBeforeText))]
    [NotifyPropertyChangedFor(nameof(RefundSteps))]
    private decimal? quantity;

    /// <summary>
    /// Whether the goods coming back go back on the shelf.
    /// </summary>
    [ObservableProperty]
    private bool returnToStock = true;

    partial void OnIsSelectedChanged(bool value)
    {
        // Selecting a unit line starts from its remainder rather than from whatever the
        // line happened to hold while it wasn't selected.
        if (value && IsUnit && (Quantity is null || Quantity <= 0m))
        {
            Quantity = Remaining;
        }

        // When a unit line's quantity is reset just above, OnQuantityChanged has already invoked
        // the callback, so the owner is notified twice for one click and must tolerate repeated
        // calls.
        _changed();
    }

    partial void OnQuantityChanged(decimal? value)
    {
        _changed();
    }

    partial void OnReturnToStockChanged(bool value)
    {
        _changed();
    }
}
