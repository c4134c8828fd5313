using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// One selectable foreign-refund mode in the return dialog.
/// </summary>
/// <remarks>
/// Mutual exclusion is driven through <see cref="IsSelected"/>/<see cref="IsRestSelected"/> setters
/// so the dialog can forward a mode change to the whole set via the callback instead of relying on
/// host-side flags.
/// </remarks>
public partial class ForeignRefundChoiceItem : ObservableObject
{
    /// <summary>
    /// Receives the item and whether the "rest" choice was picked, so the owner can deselect the
    /// other items.
    /// </summary>
    private readonly Action<ForeignRefundChoiceItem, bool> _chosen;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private bool isRestSelected;

    public ForeignRefundChoiceItem(ForeignRefundOption option, Action<ForeignRefundChoiceItem, bool> chosen, bool isSplit = false)
    {
        Option = option;
        _chosen = chosen;
        IsSplit = isSplit;
    }

    public ForeignRefundOption Option { get; }

    public bool IsSplit { get; }

    public string Label => IsSplit
        ? "Efectivo en dos monedas (" + Option.CurrencyCode + ")"
        : SaleReturns.ForeignOptionLabel(Option);

    /// <summary>
    /// Split and plain options for the same currency get distinct ids through ChoiceId.
    /// </summary>
    public string AutomationId => "Refund_" + ChoiceId + "_" + Option.CurrencyCode;

    public string RestAutomationId => "RefundRest_" + ChoiceId + "_" + Option.CurrencyCode;

    private string ChoiceId => IsSplit ? "Split" : Option.Option.ToString();

    partial void OnIsSelectedChanged(bool value)
    {
        // Only a selection is forwarded; clearing is left to the owner, and the callback may clear
        // other items without looping back here.
        if (value) _chosen(this, false);
    }

    partial void OnIsRestSelectedChanged(bool value)
    {
        if (value) _chosen(this, true);
    }
}
