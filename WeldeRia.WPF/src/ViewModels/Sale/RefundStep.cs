namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// One staged piece of the exchange dialog's running tender — "Cash $5.00" or "Exchange S/. 100.00",
/// built the way the cancellation dialog's steps are (each method in its own step, the foreign one with
/// the currency's sign and its own code).
/// </summary>
public sealed record RefundStep(string Label, string Amount, bool IsTotal = false);
