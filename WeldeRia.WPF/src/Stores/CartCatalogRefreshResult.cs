using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Stores;

/// <summary>What <see cref="SaleCartStore.RefreshProducts"/> took off the cart or corrected on it.</summary>
public sealed record CartCatalogRefreshResult(
    IReadOnlyList<string> RemovedProductNames,
    IReadOnlyList<string> UpdatedProductNames,
    TicketReview Review)
{
    /// <summary>
    /// One shared empty result, for callers that have nothing to refresh.
    /// </summary>
    public static CartCatalogRefreshResult None { get; } =
        new(Array.Empty<string>(), Array.Empty<string>(), TicketReview.None);

    /// <summary>
    /// Price changes in Review alone do not count here; only lines taken off or corrected do.
    /// </summary>
    public bool HasCatalogChanges => RemovedProductNames.Count > 0 || UpdatedProductNames.Count > 0;
}
