using System.Printing;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// Prints a sale ticket to a printer's own queue. A roll gets raw ESC/POS bytes; a sheet is laid
/// out as a document and sent as an ordinary print job.
/// </summary>
public class ThermalPrinterService
{
    /// <summary>
    /// Every printer on the machine: locally attached and network connections.
    /// </summary>
    public IReadOnlyList<string> GetInstalledPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            // Queue objects are not disposed here; only their names are kept.
            return server.GetPrintQueues(new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections
                })
                .Select(q => q.Name)
                .OrderBy(name => name)
                .ToList();
        }
        catch
        {
            // No print server available (e.g. the print spooler is stopped).
            return new List<string>();
        }
    }

    /// <summary>The Windows default printer, if there is one.</summary>
    public string? GetDefaultPrinterName()
    {
        try
        {
            using var server = new LocalPrintServer();
            // Null when Windows has no default printer.
            return server.DefaultPrintQueue?.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prints a ticket on the given paper: roll through ESC/POS, sheet as a print job.
    /// </summary>
    public Task PrintTicketAsync(
        SaleTicketExportData ticket,
        string? printerName,
        TicketPaper paper,
        int copies)
    {
        var target = Target(printerName);
        var jobName = SaleNumbering.Describe(ticket.SaleNumber);
        // Normalized before either path so the roll and the sheet agree on the count.
        copies = TicketPapers.Copies(copies);

        if (TicketPapers.IsSheet(paper))
        {
            return SheetPrinter.PrintAsync(
                TicketSheetDocuments.Sale(ticket, paper), target, paper, copies, jobName, ticket.LogoPath);
        }

        // Synchronous; the returned task is already complete and any send failure throws straight
        // to the caller.
        RawPrinterHelper.SendBytesToPrinter(target, Repeat(EscPosTicketBuilder.Build(ticket), copies), jobName);
        return Task.CompletedTask;
    }

    /// <inheritdoc cref="PrintTicketAsync(SaleTicketExportData, string?, TicketPaper, int)"/>
    public Task PrintReturnTicketAsync(
        SaleReturnTicketData ticket,
        string? printerName,
        TicketPaper paper,
        int copies)
    {
        var target = Target(printerName);
        var jobName = SaleReturns.Describe(ticket.SaleNumber);
        copies = TicketPapers.Copies(copies);

        if (TicketPapers.IsSheet(paper))
        {
            return SheetPrinter.PrintAsync(
                TicketSheetDocuments.Return(ticket, paper), target, paper, copies, jobName, ticket.LogoPath);
        }

        RawPrinterHelper.SendBytesToPrinter(target, Repeat(EscPosTicketBuilder.BuildReturn(ticket), copies), jobName);
        return Task.CompletedTask;
    }

    private string Target(string? printerName)
    {
        // Fall back to the Windows default printer when none was chosen in settings.
        var target = string.IsNullOrWhiteSpace(printerName) ? GetDefaultPrinterName() : printerName;
        if (string.IsNullOrWhiteSpace(target))
        {
            throw new InvalidOperationException(
                "No hay una impresora configurada ni una impresora predeterminada en Windows.");
        }

        return target;
    }

    /// <summary>Back-to-back copies of one ticket, sent as a single job.</summary>
    internal static byte[] Repeat(byte[] ticket, int copies)
    {
        // Example: a 300-byte ticket and 2 copies give 600 bytes, the second starting at offset
        // 300.
        var bytes = new byte[ticket.Length * copies];
        for (var i = 0; i < copies; i++)
        {
            Buffer.BlockCopy(ticket, 0, bytes, i * ticket.Length, ticket.Length);
        }

        return bytes;
    }
}
