using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Converters;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>A currency chip of the checkout, toggled into the second payment column, with its label as culture text.</summary>
public partial class CheckoutChipItem : ObservableObject
{
    private readonly Action<CheckoutChipItem> _toggled;

    public CheckoutChipItem(CheckoutCurrencyChip chip, Action<CheckoutChipItem> toggled)
    {
        Chip = chip;
        _toggled = toggled;
        // The label is the currency code whatever the culture.
        Text = new CultureText(_ => chip.Code);
    }

    public CheckoutCurrencyChip Chip { get; }
    public ForeignCurrency Currency => Chip.Currency;
    public string Code => Chip.Code;
    public CultureText Text { get; }
    public string AutomationId => "CurrencyChip_" + Code;

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Every change of selection, on or off, is reported to the owner, which decides what the
    /// second column shows.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _toggled(this);
}

/// <summary>One foreign-cash box — how much of this currency the customer put down by hand.</summary>
public partial class ForeignCashRow : ObservableObject
{
    private readonly Action _changed;

    public ForeignCashRow(ForeignCurrency currency, Action changed)
    {
        Currency = currency;
        _changed = changed;
    }

    public ForeignCurrency Currency { get; }
    public string Hint => CheckoutCurrencies.ForeignCashHint(Currency.Code);
    public string AutomationId => "MixedForeignCashBox_" + Currency.Code;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWorth))]
    private decimal received;

    /// <summary>
    /// Worth is shown only for a positive amount; zero or negative shows none.
    /// </summary>
    public bool HasWorth => Received > 0;

    [ObservableProperty]
    private CultureText worthText = CultureText.Empty;

    /// <summary>
    /// Each change of the amount tells the owner so the worth texts and totals can be worked out
    /// again.
    /// </summary>
    partial void OnReceivedChanged(decimal value) => _changed();
}

/// <summary>
/// The foreign-cash boxes of the second payment column, paired two to a
/// row so they use the width it has.
/// </summary>
public sealed record ForeignCashPair(ForeignCashRow Left, ForeignCashRow? Right)
{
    /// <summary>Whether the second box is a currency at all, or only its padding.</summary>
    public bool HasRight => Right is not null;
}
