namespace WeldeRia.WPF.Services;

/// <summary>
/// The business's WhatsApp contact link, in one place.
/// </summary>
public static class BusinessContactLinks
{
    public const string WhatsApp = "https://wa.me/+15550000000";
    public const string WhatsAppNumber = "+1 555 000 0000";

    /// <summary>
    /// The message is percent-encoded so spaces, accents and "&amp;" survive as one query value.
    /// </summary>
    public static string WhatsAppWith(string message) =>
        WhatsApp + "?text=" + Uri.EscapeDataString(message);
}
