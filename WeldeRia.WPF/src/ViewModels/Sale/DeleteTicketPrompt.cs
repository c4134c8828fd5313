using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Views.Sale;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// The question the delete arrow asks before a ticket is thrown away.
///
/// The copy comes from <see cref="HeldSales.DescribeDelete"/>.
/// </summary>
public static class DeleteTicketPrompt
{
    /// <summary>
    /// Shows the delete question on the named dialog host and answers true only when the dialog
    /// closes with a true result.
    /// </summary>
    public static async Task<bool> AskAsync(
        string dialogIdentifier,
        string? ticketName,
        int lines)
    {
        var dialog = new DeleteTicketDialog
        {
            DataContext = HeldSales.DescribeDelete(ticketName, lines)
        };

        var result = await DialogHost.Show(dialog, dialogIdentifier);

        // Cancelling, closing the dialog or any other result counts as no, so nothing is deleted.
        return result is true;
    }
}
