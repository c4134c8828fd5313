using System.Runtime.InteropServices;
using System.Text;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// The paper this Windows region uses, falling back to A4 when it cannot be read.
/// </summary>
internal static class WindowsRegionPaper
{
    /// <summary>Windows locale info: the default paper size.</summary>
    private const uint LocalePaperSize = 0x100A;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetLocaleInfoEx(string? localeName, uint type, StringBuilder data, int length);

    public static TicketPaper Sheet()
    {
        try
        {
            // Eight characters leave room for the numeric paper code text.
            var buffer = new StringBuilder(8);
            // A zero return means the locale could not be read; null lets RegionSheet choose the
            // fallback.
            return TicketPapers.RegionSheet(GetLocaleInfoEx(null, LocalePaperSize, buffer, buffer.Capacity) > 0
                ? buffer.ToString()
                : null);
        }
        catch (Exception)
        {
            // Covers platforms or processes where the native call itself fails.
            return TicketPaper.SheetA4;
        }
    }
}
