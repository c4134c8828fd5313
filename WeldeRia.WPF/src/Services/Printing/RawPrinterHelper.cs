using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// Sends bytes as they are (a RAW job) to a Windows print queue through the spooler, so the
/// printer reads them as its own commands (ESC/POS for the ticket printer and its cash drawer).
/// </summary>
public static class RawPrinterHelper
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DocName = string.Empty;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    /// <summary>
    /// Sends <paramref name="bytes"/> to <paramref name="printerName"/> as one RAW job named
    /// <paramref name="jobName"/>. Synchronous; any failure (no such printer, spooler refused,
    /// fewer bytes written) throws.
    /// </summary>
    /// <exception cref="Win32Exception">The spooler refused a step; the message names it.</exception>
    public static void SendBytesToPrinter(string printerName, byte[] bytes, string jobName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        ArgumentNullException.ThrowIfNull(bytes);

        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
        {
            throw Failure($"No se encontró la impresora \"{printerName}\".");
        }

        try
        {
            if (StartDocPrinter(printer, 1, new DocInfo { DocName = jobName }) == 0)
            {
                throw Failure($"La impresora \"{printerName}\" no aceptó el trabajo.");
            }

            try
            {
                if (!StartPagePrinter(printer))
                {
                    throw Failure($"La impresora \"{printerName}\" no aceptó el trabajo.");
                }

                try
                {
                    if (!WritePrinter(printer, bytes, bytes.Length, out var written))
                    {
                        throw Failure($"No se pudo enviar el ticket a la impresora \"{printerName}\".");
                    }

                    if (written != bytes.Length)
                    {
                        throw new IOException($"La impresora \"{printerName}\" recibió {written} de {bytes.Length} bytes.");
                    }
                }
                finally
                {
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>The spooler's own error code and text, under the message the user reads.</summary>
    private static Win32Exception Failure(string message)
    {
        var error = Marshal.GetLastWin32Error();
        return new Win32Exception(error, $"{message} ({new Win32Exception(error).Message})");
    }
}
