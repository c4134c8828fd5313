using System.Printing;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Xps;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Serilog;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// Sends a <see cref="TicketPaper.SheetA4"/> / <see cref="TicketPaper.SheetLetter"/> document to the
/// printing subsystem as a print job, on the printer chosen in settings.
///
/// Rendering runs on a dedicated STA thread, and every render-and-send is serialized with a single
/// shared lock.
/// </summary>
internal static class SheetPrinter
{
    // Rendering is serialized across all windows.
    private static readonly object OneAtATime = new();

    public static Task PrintAsync(
        IDocument document,
        string printerName,
        TicketPaper sheet,
        int copies,
        string jobName,
        string? logoPath)
    {
        // Continuations run off this thread, so an awaiting caller never resumes on the print
        // thread that is about to shut its dispatcher down.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                try
                {
                    // Held for the whole render and send, so two windows printing at once queue up
                    // here rather than interleave XPS work.
                    lock (OneAtATime)
                    {
                        Print(document, printerName, sheet, copies, jobName, logoPath);
                    }
                }
                finally
                {
                    // Runs whether or not printing threw, so a dispatcher the WPF calls created on
                    // this thread is shut down before the thread exits.
                    System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown();
                }

                // Completed only after the dispatcher shutdown; a failure in Print or in the
                // shutdown reaches the caller through SetException instead.
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive if the app closes mid-print.
            IsBackground = true,
            Name = "WeldeRia sheet printing",
        };

        // STA for the WPF and print APIs used on this thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static void Print(
        IDocument document,
        string printerName,
        TicketPaper sheet,
        int copies,
        string jobName,
        string? logoPath)
    {
        // QuestPDF 2026.8 dropped XPS output, so the pages are rendered as images once and laid
        // on fixed pages of the sheet's size for every copy.
        var images = document.GenerateImages(new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            RasterDpi = RasterDpi,
        }).ToList();

        using var server = new LocalPrintServer();
        using var queue = Find(server, printerName)
            ?? throw new InvalidOperationException($"No se encontró la impresora \"{printerName}\".");

        // Settled once and reused for every copy; null means the driver's own preferences are
        // used.
        var ticket = TicketFor(queue, sheet);
        // Each copy is its own print job, since the ticket asks for one copy; zero copies
        // sends nothing.
        for (var i = 0; i < copies; i++)
        {
            // Rebuilt per copy because the logo is added to the built pages, and a second
            // pass on the same tree would draw it again.
            var pages = FixedPages(images);
            TryAddLogo(pages, logoPath);

            queue.CurrentJobSettings.Description = jobName;

            // CreateXpsDocumentWriter is a static method defined on PrintQueue itself.
            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            if (ticket is null)
            {
                writer.Write(pages);
            }
            else
            {
                writer.Write(pages, ticket);
            }
        }
    }

    /// <summary>The resolution the sheet's pages are rendered at before they are printed.</summary>
    private const int RasterDpi = 300;

    /// <summary>
    /// One fixed page per rendered page image, the image filling the page at the size the
    /// document laid it out (1/96 inch units).
    /// </summary>
    private static FixedDocumentSequence FixedPages(IReadOnlyList<byte[]> images)
    {
        var document = new FixedDocument();
        foreach (var png in images)
        {
            var source = new System.Windows.Media.Imaging.BitmapImage();
            source.BeginInit();
            source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            source.StreamSource = new MemoryStream(png);
            source.EndInit();
            source.Freeze();

            var width = source.PixelWidth * 96.0 / RasterDpi;
            var height = source.PixelHeight * 96.0 / RasterDpi;
            var page = new FixedPage { Width = width, Height = height };
            page.Children.Add(new System.Windows.Controls.Image
            {
                Source = source,
                Stretch = System.Windows.Media.Stretch.Fill,
                Width = width,
                Height = height,
            });

            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }

        var sequence = new FixedDocumentSequence();
        var reference = new DocumentReference();
        reference.SetDocument(document);
        sequence.References.Add(reference);
        return sequence;
    }

    /// <summary>Matches the printer by its name or by its full name; every other queue is disposed.</summary>
    private static PrintQueue? Find(LocalPrintServer server, string printerName)
    {
        PrintQueue? found = null;
        foreach (var queue in server.GetPrintQueues(
                     new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
        {
            // The first match wins; later queues with the same name are disposed like the rest.
            if (found is null &&
                (string.Equals(queue.Name, printerName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(queue.FullName, printerName, StringComparison.OrdinalIgnoreCase)))
            {
                // Kept undisposed and handed to the caller, who owns it.
                found = queue;
            }
            else
            {
                queue.Dispose();
            }
        }

        return found;
    }

    /// <summary>
    /// Asks for the sheet size, portrait and one copy, merged with the queue's own ticket and validated
    /// by it. Null when the printer will not settle a ticket.
    /// </summary>
    private static PrintTicket? TicketFor(PrintQueue queue, TicketPaper sheet)
    {
        try
        {
            var requested = new PrintTicket
            {
                PageMediaSize = new PageMediaSize(sheet == TicketPaper.SheetLetter
                    ? PageMediaSizeName.NorthAmericaLetter
                    : PageMediaSizeName.ISOA4),
                PageOrientation = PageOrientation.Portrait,
                CopyCount = 1,
            };

            // The user's ticket is preferred as the base; the requested size, orientation and
            // single copy override it where the printer accepts them.
            var merged = queue.MergeAndValidatePrintTicket(
                queue.UserPrintTicket ?? queue.DefaultPrintTicket, requested);
            return merged.ValidatedPrintTicket;
        }
        catch (Exception ex)
        {
            // No overridable ticket support: the driver's own sheet is used, the page still comes out.
            Log.Warning(
                ex,
                "The printer {Printer} would not settle a print ticket; the sheet goes with its preferences",
                queue.Name);
            return null;
        }
    }

    // The logo only ever decorates a ticket; a sheet that fails to draw it still comes out.
    private static void TryAddLogo(FixedDocumentSequence pages, string? logoPath)
    {
        try
        {
            AddLogo(pages, logoPath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The logo could not be drawn on the printed sheet");
        }
    }

    /// <summary>
    /// Draws the shop logo onto the first page of the printed sheet, where
    /// <see cref="TicketSheetDocuments"/> reserved its place.
    /// </summary>
    internal static void AddLogo(FixedDocumentSequence pages, string? logoPath)
    {
        // No placement means no logo was laid out, so nothing is drawn and logoPath is not
        // touched.
        if (TicketSheetDocuments.LogoPlacement(logoPath) is not { } placement)
        {
            return;
        }

        // Only the first page of the first document gets the logo.
        var page = pages.References[0].GetDocument(false).Pages[0].GetPageRoot(false);
        var source = new System.Windows.Media.Imaging.BitmapImage();
        source.BeginInit();
        // OnLoad reads the whole file now, so the image file is not held open after the job.
        source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(logoPath!, UriKind.Absolute);
        source.EndInit();

        // The placement is in points; the page is laid out in 1/96 inch.
        const double points = 96.0 / 72.0;
        // Frozen so the bitmap can be used by the print writer independent of the thread that
        // created it.
        source.Freeze();
        var image = new System.Windows.Controls.Image
        {
            Source = source,
            Stretch = System.Windows.Media.Stretch.Fill,
            Width = placement.Width * points,
            Height = placement.Height * points,
        };

        // Example: a placement left of 36 pt becomes 48 device-independent units.
        FixedPage.SetLeft(image, placement.Left * points);
        FixedPage.SetTop(image, placement.Top * points);
        page.Children.Add(image);
    }
}
