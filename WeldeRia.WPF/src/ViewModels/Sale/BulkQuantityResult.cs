namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// The quantity asked for, and the money amount it was asked as, if any.
/// </summary>
public sealed record BulkQuantityResult(decimal Quantity, decimal? AmountAsked);
