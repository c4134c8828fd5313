using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// Rewrites the glyph runs of a spooled XPS file so the horizontal offset of every glyph is written as an explicit
/// advance of the glyph before it.
/// </summary>
internal static class XpsGlyphAdvances
{
    /// <summary>
    /// Rewrites every upright horizontal <c>Glyphs</c> run of every page of <paramref name="xpsPath"/> to carry its
    /// own advance inline, and returns the number of runs changed.
    /// </summary>
    public static int Apply(string xpsPath)
    {
        var rewritten = 0;

        using var package = Package.Open(xpsPath, FileMode.Open, FileAccess.ReadWrite);

        // The page list is copied first because pages are rewritten while the loop runs.
        foreach (var page in package.GetParts().Where(p => p.Uri.OriginalString.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            XDocument document;

            // This read stream is closed before the same part is reopened with FileMode.Create
            // below.
            using (var stream = page.GetStream(FileMode.Open, FileAccess.Read))
            {
                document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            }

            var changed = 0;

            foreach (var glyphs in document.Descendants().Where(e => e.Name.LocalName == "Glyphs"))
            {
                if (Rewrite(glyphs))
                {
                    changed++;
                }
            }

            if (changed == 0)
            {
                continue;
            }

            // Only pages with at least one changed run are written back. Untouched pages keep
            // their original bytes.
            using var output = page.GetStream(FileMode.Create, FileAccess.Write);

            document.Save(output, SaveOptions.DisableFormatting);
            rewritten += changed;
        }

        return rewritten;
    }

    private static bool Rewrite(XElement glyphs)
    {
        // Sideways runs and runs with a non-zero BidiLevel are skipped, so only upright
        // left-to-right runs are rewritten.
        if (IsTrue((string?)glyphs.Attribute("IsSideways")) || (string?)glyphs.Attribute("BidiLevel") is { Length: > 0 } bidi && bidi != "0")
        {
            return false;
        }

        if (Rewrite((string?)glyphs.Attribute("Indices")) is not { } run)
        {
            return false;
        }

        if (run.OriginShift != 0)
        {
            if (!TryNumber((string?)glyphs.Attribute("OriginX"), out var originX) ||
                !TryNumber((string?)glyphs.Attribute("FontRenderingEmSize"), out var emSize))
            {
                return false;
            }

            // Offsets in Indices are in hundredths of the em size. A shift of 2 at
            // FontRenderingEmSize 12 moves OriginX by 0.24.
            glyphs.SetAttributeValue("OriginX", Number(originX + (run.OriginShift * emSize / 100.0)));
        }

        glyphs.SetAttributeValue("Indices", run.Indices);

        return true;
    }

    /// <summary>
    /// Rewrites one <c>Indices</c> value so the horizontal offset of every glyph becomes the advance of the glyph
    /// before it, while each glyph keeps its vertical offset.
    /// </summary>
    /// <returns>The rewritten run, or <c>null</c> when the run must keep its original advances.</returns>
    public static Run? Rewrite(string? indices)
    {
        // A '(' marks a cluster mapping, which this parser does not handle. A single glyph has no
        // advance to rewrite.
        if (string.IsNullOrEmpty(indices) || indices.Contains('('))
        {
            return null;
        }

        var runs = indices.Split(';');

        if (runs.Length < 2)
        {
            return null;
        }

        var glyphs = new string[runs.Length];
        var advances = new double[runs.Length];
        var up = new string[runs.Length];

        for (var i = 0; i < runs.Length; i++)
        {
            var fields = runs[i].Split(',');

            // Each glyph must be index,advance with an optional horizontal and vertical offset,
            // and the index must be a plain unsigned integer.
            if (fields.Length is < 2 or > 4 ||
                !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                return null;
            }

            // Only a run whose every glyph writes its advance as zero is rewritten.
            if (!TryNumber(fields[1], out var across) || across != 0)
            {
                return null;
            }

            advances[i] = 0;

            if (fields.Length > 2 && fields[2].Length > 0 && !TryNumber(fields[2], out advances[i]))
            {
                return null;
            }

            up[i] = string.Empty;

            if (fields.Length > 3 && fields[3].Length > 0)
            {
                if (!TryNumber(fields[3], out var offset))
                {
                    return null;
                }

                if (offset != 0)
                {
                    up[i] = fields[3];
                }
            }

            glyphs[i] = fields[0];
        }

        var rebuilt = new string[runs.Length];
        // Example: "10,0,0;11,0,5;12,0,12" gives offsets 0, 5 and 12. It becomes "10,5;11,7;12"
        // with origin shift 0. With offsets 2, 5 and 12 the advances are 3 and 7 and the origin
        // shift is 2.
        var origin = advances[0];

        for (var i = 0; i < runs.Length; i++)
        {
            var advance = Number(advances[i] - origin);
            var shift = string.Empty;

            if (i + 1 < runs.Length)
            {
                // A glyph whose offset lies behind the running origin gets advance 0. The gap left
                // over stays on that glyph as its own offset.
                var next = Math.Max(0, advances[i + 1] - origin);

                shift = Number(next);
                origin += next;
            }

            // Empty trailing fields are trimmed. A zero horizontal offset is written as empty, and
            // a vertical offset is kept only when it is non-zero.
            rebuilt[i] = string.Join(",", glyphs[i], shift, advance == "0" ? string.Empty : advance, up[i]).TrimEnd(',');
        }

        // The first glyph's offset becomes the run's origin shift so the run starts where it did.
        return new Run(string.Join(";", rebuilt), advances[0]);
    }

    /// <summary>The rewritten advance string and the origin shift that keeps the first glyph where it was.</summary>
    internal readonly record struct Run(string Indices, double OriginShift);

    private static bool IsTrue(string? value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";

    private static bool TryNumber(string? text, out double value)
    {
        value = 0;

        return !string.IsNullOrEmpty(text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    /// <summary>
    /// Values are limited to four decimals in invariant culture, and "-0" is written as "0".
    /// </summary>
    private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture) is "-0" ? "0" : value.ToString("0.####", CultureInfo.InvariantCulture);
}
