using System.Globalization;
using System.Text;
using SkiaSharp;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// Writes a roll ticket as the ESC/POS bytes a thermal printer reads: the same lines, in the
/// same order, as the roll PDF, laid out in the profile's characters per line, with the logo as
/// a raster image no wider than the printable dots, and a cut at the end.
/// </summary>
public static class EscPosTicketBuilder
{
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;

    /// <summary>Code page 850 (Latin-1 for DOS), which holds ñ, the accents, º, ¿ and ¡.</summary>
    private const int CodePage = 850;

    /// <summary>The ESC t number printers give code page 850.</summary>
    private const byte CodePageTable = 2;

    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>The sale ticket: header, items, adjustments, total, payments, balance and footer.</summary>
    public static byte[] Build(SaleTicketExportData ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        var profile = ticket.Profile;
        var width = profile.CharsPerLine;
        var symbol = ticket.CurrencySymbol;
        var dates = DateTimeDisplayService.Current;
        var writer = new Writer(width);

        Header(writer, profile, ticket.LogoPath, ticket.BusinessName, ticket.BusinessAddress, ticket.BusinessPhone);

        writer.Line($"Venta #:   {ticket.SaleNumber}");
        writer.Line(TicketHeaderLine.Format("Fecha:", dates.Date(ticket.SaleDateTime), dates.Time(ticket.SaleDateTime), width));
        // The cashier line only when a name is present; the customer line always.
        if (ticket.CashierName is { } cashier)
        {
            writer.Line(TicketHeaderLine.Labeled("Cajero:", cashier, width));
        }

        writer.Line(TicketHeaderLine.Labeled("Cliente:", ticket.CustomerName, width));
        writer.Separator();

        foreach (var line in ticket.Lines)
        {
            writer.Wrapped(line.ProductName);
            writer.Columns(
                "  " + QuantityInput.Render(line.Quantity, Culture) + " x " + Money(symbol, line.UnitPrice),
                Money(symbol, line.Amount));
            if (TicketDiscountLines.NoteFor(line, symbol) is { } note)
            {
                writer.Wrapped("  " + note);
            }
        }

        writer.Separator();
        foreach (var discount in TicketDiscountLines.BeforeTotal(ticket))
        {
            writer.Columns(discount.Label, discount.Amount);
        }

        writer.Bold(() => writer.Columns("TOTAL:", $"{symbol}{ticket.Total.ToString("N2", Culture)}"));

        if (TicketDiscountLines.Savings(ticket) is { } savings)
        {
            writer.Columns(savings.Label, savings.Amount);
        }

        foreach (var payment in TicketPaymentLines.For(ticket))
        {
            writer.Columns(payment.Label, payment.Amount);
        }

        var balance = TicketBalanceLines.For(ticket.CustomerBalance, symbol);
        if (balance.Count > 0)
        {
            writer.Separator();
            foreach (var line in balance)
            {
                writer.Columns(line.Label, line.Amount);
            }
        }

        Footer(writer);
        return writer.ToArray();
    }

    /// <summary>The return ticket: header, the sale and return dates, items, refund and footer.</summary>
    public static byte[] BuildReturn(SaleReturnTicketData ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        var profile = ticket.Profile;
        var width = profile.CharsPerLine;
        var symbol = ticket.CurrencySymbol;
        var dates = DateTimeDisplayService.Current;
        var writer = new Writer(width);

        Header(writer, profile, ticket.LogoPath, ticket.BusinessName, ticket.BusinessAddress, ticket.BusinessPhone);

        writer.Centered("DEVOLUCIÓN");
        writer.Line($"Venta #:   {ticket.SaleNumber}");
        writer.Line(TicketHeaderLine.Format("Vendida:", dates.Date(ticket.SaleDateTime), dates.Time(ticket.SaleDateTime), width));
        writer.Line(TicketHeaderLine.Format("Devuelta:", dates.Date(ticket.ReturnDateTime), dates.Time(ticket.ReturnDateTime), width));
        if (ticket.CashierName is { } cashier)
        {
            writer.Line(TicketHeaderLine.Labeled("Cajero:", cashier, width));
        }

        writer.Line(TicketHeaderLine.Labeled("Cliente:", ticket.CustomerName, width));
        writer.Separator();

        foreach (var line in ticket.Lines)
        {
            writer.Wrapped(line.ProductName);
            writer.Columns("  " + line.QuantityText, Money(symbol, line.Amount));
        }

        writer.Separator();
        // The rounding line only when there is rounding.
        if (ticket.Rounding != 0)
        {
            writer.Columns("Redondeo:", CashRounding.Signed(ticket.Rounding, Culture, symbol));
        }

        writer.Bold(() => writer.Columns("DEVUELTO:", $"{symbol}{ticket.Total.ToString("N2", Culture)}"));
        foreach (var refund in TicketRefundLines.For(ticket))
        {
            writer.Columns(refund.Label, refund.Amount);
        }

        if (!string.IsNullOrWhiteSpace(ticket.Reason))
        {
            writer.Wrapped("Motivo: " + ticket.Reason);
        }

        Footer(writer);
        return writer.ToArray();
    }

    private static string Money(string symbol, decimal amount) => ForeignMoney.MainText(symbol, amount, Culture);

    private static void Header(Writer writer, TicketPaperProfile profile, string? logoPath,
        string businessName, string businessAddress, string businessPhone)
    {
        writer.Logo(logoPath, profile);
        // The name in double width and height, as the PDF sets it in the title size.
        writer.Raw(Gs, (byte)'!', 0x11);
        writer.Centered(businessName, writer.Width / 2);
        writer.Raw(Gs, (byte)'!', 0x00);
        if (!string.IsNullOrWhiteSpace(businessAddress))
        {
            writer.Centered(businessAddress);
        }

        if (!string.IsNullOrWhiteSpace(businessPhone))
        {
            writer.Centered("Tel: " + businessPhone);
        }

        writer.Separator();
    }

    private static void Footer(Writer writer)
    {
        writer.Separator();
        writer.Centered(PdfExportService.TicketFooterNote);
        // Feed past the cutter, then a partial cut.
        writer.Raw(Gs, (byte)'V', 66, 3);
    }

    /// <summary>The ticket's bytes as they are written, line by line, in the profile's width.</summary>
    private sealed class Writer
    {
        private static readonly Encoding Text = LoadEncoding();

        private readonly MemoryStream _bytes = new();

        public Writer(int width)
        {
            Width = width;
            // Initialise, pick code page 850 and print everything bold, as the PDF roll does.
            Raw(Esc, (byte)'@');
            Raw(Esc, (byte)'t', CodePageTable);
            Raw(Esc, (byte)'E', 1);
        }

        public int Width { get; }

        public void Raw(params byte[] bytes) => _bytes.Write(bytes);

        public void Line(string text)
        {
            // A line may hold breaks of its own (TicketHeaderLine wraps with "\n").
            foreach (var part in text.Split('\n'))
            {
                _bytes.Write(Text.GetBytes(part));
                _bytes.WriteByte((byte)'\n');
            }
        }

        public void Centered(string text) => Centered(text, Width);

        public void Centered(string text, int width)
        {
            Raw(Esc, (byte)'a', 1);
            foreach (var line in Wrap(text, width))
            {
                Line(line);
            }

            Raw(Esc, (byte)'a', 0);
        }

        public void Wrapped(string text)
        {
            foreach (var line in Wrap(text, Width))
            {
                Line(line);
            }
        }

        /// <summary>
        /// The label on the left and the amount against the right edge; when both do not fit on
        /// one line the label goes above and the amount under it on the right.
        /// </summary>
        public void Columns(string label, string amount)
        {
            if (label.Length + 1 + amount.Length <= Width)
            {
                Line(label + new string(' ', Width - label.Length - amount.Length) + amount);
                return;
            }

            Wrapped(label);
            if (amount.Length > 0)
            {
                Line(amount.PadLeft(Width));
            }
        }

        public void Separator() => Line(new string('-', Width));

        public void Bold(Action write)
        {
            // Double height only: the width stays, so the columns still line up.
            Raw(Gs, (byte)'!', 0x01);
            write();
            Raw(Gs, (byte)'!', 0x00);
        }

        /// <summary>
        /// The logo as a GS v 0 raster, centred, as wide as the PDF draws it; a missing or unreadable
        /// file is left out, as on the PDF.
        /// </summary>
        public void Logo(string? path, TicketPaperProfile profile)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            using var source = SKBitmap.Decode(path);
            if (source is null || source.Width == 0 || source.Height == 0)
            {
                return;
            }

            // The PDF gives the logo LogoMaxHeightMm of width; dots per mm come from the profile.
            var dotsPerMm = profile.PrintableDots / profile.PageWidthMm;
            var width = Math.Min(profile.PrintableDots, (int)(profile.LogoMaxHeightMm * dotsPerMm)) / 8 * 8;
            var height = Math.Max(1, (int)Math.Round((double)source.Height * width / source.Width));
            using var scaled = source.Resize(new SKImageInfo(width, height), SKFilterQuality.Medium);
            if (scaled is null)
            {
                return;
            }

            var rowBytes = width / 8;
            var raster = new byte[rowBytes * height];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var pixel = scaled.GetPixel(x, y);
                    // Transparent counts as paper; a dark enough pixel is a printed dot.
                    var luminance = (pixel.Red * 299 + pixel.Green * 587 + pixel.Blue * 114) / 1000;
                    if (pixel.Alpha > 127 && luminance < 128)
                    {
                        raster[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }

            Raw(Esc, (byte)'a', 1);
            Raw(Gs, (byte)'v', (byte)'0', 0,
                (byte)(rowBytes & 0xFF), (byte)(rowBytes >> 8),
                (byte)(height & 0xFF), (byte)(height >> 8));
            Raw(raster);
            Raw((byte)'\n');
            Raw(Esc, (byte)'a', 0);
        }

        public byte[] ToArray() => _bytes.ToArray();

        /// <summary>
        /// Word-wraps <paramref name="text"/> to <paramref name="width"/>; a leading indent is kept
        /// on every line it wraps onto.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int width)
        {
            foreach (var paragraph in text.Split('\n'))
            {
                var body = paragraph.TrimStart(' ');
                var indent = new string(' ', paragraph.Length - body.Length);
                var room = Math.Max(1, width - indent.Length);
                var line = string.Empty;
                foreach (var word in body.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var rest = word;
                    while (rest.Length > 0)
                    {
                        var candidate = line.Length == 0 ? rest : line + " " + rest;
                        if (candidate.Length <= room)
                        {
                            line = candidate;
                            rest = string.Empty;
                        }
                        else if (line.Length > 0)
                        {
                            yield return indent + line;
                            line = string.Empty;
                        }
                        else
                        {
                            // A word wider than the paper is cut.
                            yield return indent + rest[..room];
                            rest = rest[room..];
                        }
                    }
                }

                yield return indent + line;
            }
        }

        private static Encoding LoadEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(CodePage);
        }
    }
}
