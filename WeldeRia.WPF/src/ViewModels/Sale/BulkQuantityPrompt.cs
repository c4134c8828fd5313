using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Views.Sale;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// Asks how much to put on a line, opening on whatever the line already
/// holds. Resolves to the chosen quantity, or null when the cashier backs out
/// and the line keeps what it had.
///
/// <paramref name="stockRule"/> is how the sale line works, and it is what
/// decides what having less than this in stock is allowed to lead to —
/// whichever it is, Accept only closes the dialog on a quantity the product
/// can really be sold at.
/// </summary>
public static class BulkQuantityPrompt
{
    public static async Task<BulkQuantityResult?> AskAsync(string dialogIdentifier, string productName, decimal unitPrice, decimal stock, string currencySymbol, BulkQuantityResult? current = null, WholesaleTier? wholesale = null, StockRule stockRule = StockRule.Enforced)
    {
        // The view model is built per call, so each prompt starts from the given line and never
        // from an earlier dialog's state.
        var viewModel = new BulkQuantityDialogViewModel(dialogIdentifier, productName, unitPrice, stock, currencySymbol, current, wholesale, stockRule);
        var dialog = new BulkQuantityDialog { DataContext = viewModel };

        // Any close that is not a BulkQuantityResult, such as backing out, becomes null so the
        // line keeps what it had.
        return await DialogHost.Show(dialog, dialogIdentifier) as BulkQuantityResult;
    }
}
