using WeldeRia.Domain.Pricing;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// What the discount dialog hands back when the cashier confirms.
/// </summary>
/// <param name="Line">The line discount, or <see langword="null"/> for
/// the sale-level one.</param>
/// <param name="Sale">The sale discount, or <see langword="null"/> for
/// a line-level one.</param>
/// <remarks>
/// One of the two being non-null tells the caller which target to write.
/// Both null clears the discount instead of setting one.
/// </remarks>
public sealed record DiscountDialogResult(
    LineDiscount? Line,
    SaleDiscount? Sale)
{
    /// <summary>
    /// Whether the cashier cleared the discount rather than setting one.
    /// </summary>
    public bool Removed => Line is null && Sale is null;
}
