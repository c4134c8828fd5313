using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// View-model of the discounts dialog.
/// </summary>
/// <remarks>
/// One dialog serves both a single line and the whole sale. Every way out goes
/// through <see cref="Answer"/>, which closes the dialog once with its result.
/// </remarks>
public partial class DiscountDialogViewModel : ObservableObject
{
    // The DialogHost the dialog is closed on.
    private const string RootDialogIdentifier = "RootDialog";

    private readonly decimal _quantity;
    private readonly decimal _unitPrice;
    private readonly decimal _subtotal;
    private readonly SoldBy _soldBy;
    private readonly Func<bool> _isProNow;
    private bool _answered;

    /// <summary>
    /// Private: built through <see cref="ForLine"/> or <see cref="ForSale"/>. A
    /// caller hands in the saved discounts (for a line only the percentage ones
    /// are kept) and whether a discount is already applied.
    /// </summary>
    private DiscountDialogViewModel(
        bool isLine,
        string subtitle,
        decimal quantity,
        decimal unitPrice,
        decimal subtotal,
        SoldBy soldBy,
        bool hasCurrent,
        IEnumerable<SavedDiscountChoice> saved,
        Func<bool> isPro)
    {
        IsLine = isLine;
        Subtitle = subtitle;
        _quantity = quantity;
        _unitPrice = unitPrice;
        _subtotal = subtotal;
        _soldBy = soldBy;
        HasCurrent = hasCurrent;
        _isProNow = isPro;
        // IsProVersion is read once here for the view; ApplySaved asks _isProNow again, so a
        // licence change while the dialog is open is honoured when a saved discount is applied.
        IsProVersion = isPro();

        // A line keeps only percentage saved discounts, because ApplySaved always turns a line
        // choice into a percentage line discount.
        foreach (var choice in saved)
            if (!isLine || choice.Kind == SavedDiscountKind.Percentage)
                SavedDiscounts.Add(choice);
    }

    /// <summary>
    /// The way one line is discounted. <paramref name="current"/> is the one
    /// already applied, if any.
    /// </summary>
    public static DiscountDialogViewModel ForLine(
        string productName,
        decimal quantity,
        decimal unitPrice,
        SoldBy soldBy,
        LineDiscount? current,
        IEnumerable<SavedDiscountChoice> saved,
        Func<bool> isPro)
    {
        // subtotal is zero for a line; Problem and Preview read only the unit price and quantity
        // when IsLine.
        var model = new DiscountDialogViewModel(
            true, productName, quantity, unitPrice, subtotal: 0, soldBy, current is not null, saved, isPro);

        // Setting the mode flag before the value matters: each change runs Refresh, and the value
        // is then judged under the right kind. With no current discount, or a percentage one, the
        // dialog opens on percentage with an empty field.
        if (current is not null && current.Kind == LineDiscountKind.NewPrice)
        {
            model.IsNewPrice = true;
            model.MoneyValue = current.Value;
        }
        else
        {
            model.IsPercentage = true;
            model.Percentage = current?.Value;
        }

        return model;
    }

    /// <summary>
    /// The way the whole sale is discounted — over its subtotal, which is what the
    /// amounts are measured against.
    /// </summary>
    public static DiscountDialogViewModel ForSale(
        decimal subtotal,
        SaleDiscount? current,
        IEnumerable<SavedDiscountChoice> saved,
        Func<bool> isPro)
    {
        // A sale is measured against its subtotal, so quantity and unit price are zero;
        // SoldBy.Unit only settles the hints, which a sale never shows per unit.
        var model = new DiscountDialogViewModel(
            false, subtitle: "A toda la venta", quantity: 0, unitPrice: 0, subtotal, SoldBy.Unit, current is not null, saved, isPro);

        // A null current falls to default, opening on an empty percentage.
        switch (current?.Kind)
        {
            case SaleDiscountKind.Amount:
                model.IsAmount = true;
                model.MoneyValue = current.Value;
                break;
            case SaleDiscountKind.TotalToCharge:
                model.IsTotalToCharge = true;
                model.MoneyValue = current.Value;
                break;
            default:
                model.IsPercentage = true;
                model.Percentage = current?.Value;
                break;
        }

        return model;
    }

    /// <summary>
    /// A line or the whole sale. Everything that differs between them is read from
    /// this.
    /// </summary>
    public bool IsLine { get; }

    public bool IsSale => !IsLine;

    public string Subtitle { get; }

    /// <summary>
    /// Whether a discount is already applied — <i>Quitar</i> means something then.
    /// </summary>
    public bool HasCurrent { get; }

    /// <summary>
    /// Whether the saved discounts may be applied from the dialog.
    /// </summary>
    public bool IsProVersion { get; }

    public bool HasSavedDiscounts => SavedDiscounts.Count > 0;

    public List<SavedDiscountChoice> SavedDiscounts { get; } = new();

    /// <summary>
    /// The four flags are meant to be set one at a time by radio-style buttons; SaleKind and
    /// MoneyHint take the first flag that is true in their own order.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentageFieldVisible), nameof(IsMoneyFieldVisible), nameof(MoneyHint))]
    private bool isPercentage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentageFieldVisible), nameof(IsMoneyFieldVisible), nameof(MoneyHint))]
    private bool isNewPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentageFieldVisible), nameof(IsMoneyFieldVisible), nameof(MoneyHint))]
    private bool isAmount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentageFieldVisible), nameof(IsMoneyFieldVisible), nameof(MoneyHint))]
    private bool isTotalToCharge;

    [ObservableProperty]
    private decimal? percentage;

    /// <summary>
    /// Zero stands for "nothing typed": TypedValue treats any MoneyValue of zero or below as no
    /// value.
    /// </summary>
    [ObservableProperty]
    private decimal moneyValue;

    partial void OnIsPercentageChanged(bool value) => Refresh();

    partial void OnIsNewPriceChanged(bool value) => Refresh();

    partial void OnIsAmountChanged(bool value) => Refresh();

    partial void OnIsTotalToChargeChanged(bool value) => Refresh();

    partial void OnPercentageChanged(decimal? value) => Refresh();

    partial void OnMoneyValueChanged(decimal value) => Refresh();

    /// <summary>
    /// The percentage field is shown only while the discount is a percentage; the
    /// money field otherwise.
    /// </summary>
    public bool IsPercentageFieldVisible => IsPercentage;

    public bool IsMoneyFieldVisible => !IsPercentage;

    public string Title => IsLine ? "Descuento al producto" : "Descuento general";

    /// <summary>
    /// For a line sold by unit the percentage is per unit.
    /// </summary>
    public string PercentageHint =>
        IsLine && _soldBy == SoldBy.Unit ? "Porcentaje por unidad" : "Porcentaje";

    public string MoneyHint
    {
        get
        {
            // A kilogram line already prices per kilogram, so "per unit" is left out of the hint.
            if (IsNewPrice) return _soldBy == SoldBy.Bulk ? "Precio nuevo" : "Precio nuevo por unidad";
            if (IsTotalToCharge) return "Total a cobrar";
            return "Monto a descontar";
        }
    }

    /// <summary>
    /// The value going into the discount, whichever way it is expressed — null until
    /// it can mean anything.
    /// </summary>
    private decimal? TypedValue => IsPercentage ? Percentage : (MoneyValue > 0 ? MoneyValue : null);

    /// <summary>
    /// What is wrong with the value now, as the pricing rules describe it. Empty
    /// while there is nothing to object to.
    /// </summary>
    public string Problem
    {
        get
        {
            // The pricing rules return null when nothing is wrong; that becomes the empty string
            // the rest of the dialog tests with Length.
            if (IsLine)
                return Discounts.DescribeLineProblem(
                    IsNewPrice ? LineDiscountKind.NewPrice : LineDiscountKind.Percentage,
                    TypedValue, _unitPrice, CultureInfo.CurrentCulture, MoneyDisplayService.MainSymbol) ?? string.Empty;

            return Discounts.DescribeSaleProblem(
                SaleKind, TypedValue, _subtotal, CultureInfo.CurrentCulture, MoneyDisplayService.MainSymbol) ?? string.Empty;
        }
    }

    /// <summary>
    /// Whether <see cref="Problem"/> has anything to say about a typed value.
    /// </summary>
    public bool HasProblem => TypedValue.HasValue && Problem.Length > 0;

    /// <summary>
    /// What the value makes the thing come to — nothing until there is a value that
    /// works.
    /// </summary>
    public string Preview
    {
        get
        {
            // The preview is built only from a value that passes the rules, so the builders below
            // never see a null or rejected value.
            if (!TypedValue.HasValue || Problem.Length > 0) return string.Empty;

            var culture = CultureInfo.CurrentCulture;

            if (IsLine)
            {
                var discount = BuildLineDiscount();
                var after = Discounts.DiscountedUnitPrice(_unitPrice, discount);
                var total = Discounts.DiscountedLineTotal(_quantity, _unitPrice, discount);
                // Example: 3 × 100 at 10 % shows "3 × 90 = 270", with the amounts formatted by
                // MoneyDisplayService.
                return
                    $"{Domain.Sales.QuantityInput.Render(_quantity, culture)} × {MoneyDisplayService.Text(after, culture)} = {MoneyDisplayService.Text(total, culture)}";
            }

            // Example: subtotal 500 with an amount of 50 shows a discount of 50 and a total of
            // 450.
            var discounted = Discounts.SaleDiscountAmount(_subtotal, BuildSaleDiscount());
            return $"Descuento {MoneyDisplayService.Text(discounted, culture)} · Total {MoneyDisplayService.Text(_subtotal - discounted, culture)}";
        }
    }

    /// <summary>
    /// What the thing comes to without the discount — so the two lines can be read
    /// against each other.
    /// </summary>
    public string BeforeText
    {
        get
        {
            var culture = CultureInfo.CurrentCulture;
            // The line total is rounded the same way as a sale's money, so the "before" figure can
            // be set against Preview.
            var rounded = IsLine ? SalePricing.RoundMoney(_quantity * _unitPrice) : _subtotal;

            return IsLine
                ? $"Sin descuento: {Domain.Sales.QuantityInput.Render(_quantity, culture)} × {MoneyDisplayService.Text(_unitPrice, culture)} = {MoneyDisplayService.Text(rounded, culture)}"
                : $"Subtotal: {MoneyDisplayService.Text(rounded, culture)}";
        }
    }

    /// <summary>
    /// The kind of sale discount currently chosen.
    /// </summary>
    private SaleDiscountKind SaleKind => IsAmount
        ? SaleDiscountKind.Amount
        : IsTotalToCharge ? SaleDiscountKind.TotalToCharge : SaleDiscountKind.Percentage;

    /// <summary>
    /// GetValueOrDefault yields zero with no value; callers reach this only after CanApply or
    /// Preview has checked for a value.
    /// </summary>
    private LineDiscount BuildLineDiscount(string? name = null) =>
        new(IsNewPrice ? LineDiscountKind.NewPrice : LineDiscountKind.Percentage, TypedValue.GetValueOrDefault(), name);

    private SaleDiscount BuildSaleDiscount(string? name = null) =>
        new(SaleKind, TypedValue.GetValueOrDefault(), name);

    /// <summary>
    /// Problem, HasProblem and Preview are computed, so they have to be raised by hand, and Apply's
    /// availability follows them.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(Problem));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(Preview));
        ApplyCommand.NotifyCanExecuteChanged();
    }

    // --- commands ---

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        Answer(IsLine
            ? new DiscountDialogResult(BuildLineDiscount(), null)
            : new DiscountDialogResult(null, BuildSaleDiscount()));
    }

    /// <summary>
    /// Matches the Preview gate: Apply is enabled exactly when a preview is shown.
    /// </summary>
    private bool CanApply() => TypedValue.HasValue && Problem.Length == 0;

    /// <summary>
    /// Applies a saved discount.
    /// </summary>
    [RelayCommand]
    private void ApplySaved(SavedDiscountChoice? choice)
    {
        // Pro status is checked at click time, not from IsProVersion, so a stale view cannot apply
        // a saved discount.
        if (choice is null || !_isProNow()) return;

        if (IsLine)
            Answer(new DiscountDialogResult(
                new LineDiscount(LineDiscountKind.Percentage, choice.Value, choice.Name), null));
        else
            Answer(new DiscountDialogResult(null, new SaleDiscount(
                choice.Kind == SavedDiscountKind.Percentage ? SaleDiscountKind.Percentage : SaleDiscountKind.Amount,
                choice.Value,
                choice.Name)));
    }

    [RelayCommand]
    private void Remove()
    {
        // Both parts null tells the caller to clear the discount; a cancelled dialog gives null
        // instead of a result.
        Answer(new DiscountDialogResult(null, null));
    }

    private void Answer(DiscountDialogResult result)
    {
        // An answered dialog asks nothing more of anyone.
        if (_answered) return;
        // The flag is set before Close so a re-entrant call during closing returns early.
        _answered = true;

        DialogHost.Close(RootDialogIdentifier, result);
    }
}

/// <summary>
/// Asks the discount dialog through the <c>DialogHost</c> named by the caller.
/// </summary>
public static class DiscountPrompt
{
    public static async Task<DiscountDialogResult?> AskAsync(string dialogIdentifier, DiscountDialogViewModel viewModel)
    {
        // One at a time per host: a second click while the dialog is open is
        // ignored.
        if (DialogHost.IsDialogOpen(dialogIdentifier)) return null;

        // Anything closing the host without a DiscountDialogResult, such as a click outside, comes
        // back as null.
        return await DialogHost.Show(
            new Views.Sale.DiscountDialog { DataContext = viewModel },
            dialogIdentifier) as DiscountDialogResult;
    }
}
