namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// Lays out the date and time line of a ticket header inside a given paper width.
/// </summary>
public static class TicketHeaderLine
{
    /// <summary>Width of the label column; long enough for the longest label, "Recibio por".</summary>
    private const int LabelWidth = 11;

    /// <summary>
    /// Formats the date and time line, breaking it onto a second line — still under its label —
    /// when the two do not fit on one line of the ticket paper.
    /// </summary>
    public static string Format(string label, string date, string time, int charsPerLine)
    {
        // Example: with 32 chars per line, an 11-wide label plus a 10-char date, a space and an
        // 8-char time is 30 and fits on one line.
        var joined = label.PadRight(LabelWidth) + date + " " + time;
        return joined.Length <= charsPerLine
            ? joined
            : $"{label.PadRight(LabelWidth)}{date}\n{new string(' ', LabelWidth)}{time}";
    }

    /// <summary>
    /// Formats a header line whose value may be as long as the paper. It wraps onto the following
    /// lines — still under its own label — instead of being cut off.
    /// </summary>
    public static string Labeled(string label, string value, int charsPerLine)
    {
        // At least 1, so a paper narrower than the label column still makes progress instead of
        // looping.
        var width = Math.Max(1, charsPerLine - LabelWidth);
        var lines = new List<string>();
        var line = string.Empty;

        foreach (var word in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var rest = word;
            while (rest.Length > 0)
            {
                var candidate = line.Length == 0 ? rest : line + " " + rest;
                if (candidate.Length <= width)
                {
                    line = candidate;
                    rest = string.Empty;
                }
                else if (line.Length > 0)
                {
                    // Flushes the current line and retries the same word on an empty one.
                    lines.Add(line);
                    line = string.Empty;
                }
                else
                {
                    // A token wider than a whole line is cut, first on the line then on those after.
                    lines.Add(rest[..width]);
                    rest = rest[width..];
                }
            }
        }

        // An empty or all-space value still yields one line, so the label alone is printed.
        if (line.Length > 0 || lines.Count == 0)
        {
            lines.Add(line);
        }

        var indent = new string(' ', LabelWidth);
        return label.PadRight(LabelWidth) + string.Join("\n" + indent, lines);
    }
}
