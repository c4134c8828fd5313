namespace WeldeRia.WPF.Services;

/// <summary>
/// The card key's one way out: the seller's WhatsApp carrying the current offer's purchase
/// message.
/// </summary>
public static class ProPurchase
{
    /// <summary>
    /// Opens the seller's WhatsApp with the wording of the offer running now.
    /// </summary>
    public static void OpenWhatsApp()
    {
        // The message is built from the offer in force at the time of the click, not when the card
        // was drawn, so a card left open across a promotion's end sends the newer wording.
        string url = BusinessContactLinks.WhatsAppWith(ProOfferView.Now().WhatsAppMessage);
        try
        {
            // Shell execution hands the link to whatever the system has registered for it; without
            // it Process.Start would try to run the address as a program.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure to open the link is logged and answered with the contact in plain text, so
            // the purchase path never ends in an unhandled exception.
            Serilog.Log.Warning(ex, "Could not open the purchase link");
            System.Windows.MessageBox.Show(
                $"No se pudo abrir el enlace automáticamente. Puedes escribirnos por " +
                $"WhatsApp en:\n\n{BusinessContactLinks.WhatsApp}",
                "Comprar WeldeRia Pro",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }
}
