namespace WeldeRia.Domain.Legal;

/// <summary>
/// Reads the small markdown subset the terms of use uses into the <see cref="LegalBlock"/>s the app renders:
/// headings up to three levels, paragraphs, bullet lists, tables, emphasis and https links.
/// </summary>
public static class LegalText
{
    /// <summary>The document's blocks, in the order they appear.</summary>
    public static IReadOnlyList<LegalBlock> Parse(string markdown)
    {
        var blocks = new List<LegalBlock>();
        // Line endings are normalised first so a file saved with CRLF splits the same way; a lone
        // CR is not handled and stays inside the line.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var i = 0;

        while (i < lines.Length)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
            {
                i++;
                continue;
            }

            // Headings are tested before list items and tables, so a line like "# - x" is always a
            // heading.
            if (HeadingLevel(line) is { } level)
            {
                // Skips the hashes and the single space after them; for "## Pagos" level is 2 and
                // the text starts at index 3.
                blocks.Add(new LegalHeading(level, line[(level + 1)..].Trim()));
                i++;
            }
            else if (IsListItem(line))
            {
                var items = new List<IReadOnlyList<LegalSpan>>();
                while (i < lines.Length && IsListItem(lines[i].Trim()))
                {
                    // Each item drops its "- " marker; the loop ends at the first blank or
                    // non-item line, so a blank line splits one list into two.
                    items.Add(ParseSpans(lines[i].Trim()[2..].Trim()));
                    i++;
                }
                blocks.Add(new LegalList(items));
            }
            else if (IsTableRow(line))
            {
                var rows = new List<IReadOnlyList<IReadOnlyList<LegalSpan>>>();
                while (i < lines.Length && IsTableRow(lines[i].Trim()))
                {
                    var cells = SplitCells(lines[i].Trim());
                    // The alignment row carries no content.
                    if (!cells.All(IsDelimiterCell))
                        rows.Add(cells.Select(ParseSpans).ToList());
                    i++;
                }
                blocks.Add(new LegalTable(rows));
            }
            else
            {
                // Consecutive prose lines make one paragraph, as markdown renders them.
                var spans = new List<string>();
                // Every branch above consumes at least one line, and this loop starts on a line
                // that none of them claims, so the outer loop always advances.
                while (i < lines.Length
                       && lines[i].Trim() is { Length: > 0 } prose
                       && HeadingLevel(prose) is null && !IsListItem(prose) && !IsTableRow(prose))
                {
                    spans.Add(prose);
                    i++;
                }
                // Lines are joined with a space, so emphasis or a link may span a line break
                // inside the paragraph.
                blocks.Add(new LegalParagraph(ParseSpans(string.Join(" ", spans))));
            }
        }

        return blocks;
    }

    /// <summary>Reads the inline emphasis and links of one block's text.</summary>
    /// <remarks>Only https links are read as links; anything else stays plain text.</remarks>
    public static IReadOnlyList<LegalSpan> ParseSpans(string text)
    {
        var spans = new List<LegalSpan>();
        var plain = new System.Text.StringBuilder();

        void FlushPlain()
        {
            if (plain.Length > 0)
            {
                spans.Add(new LegalSpan(plain.ToString(), Bold: false, Link: null));
                plain.Clear();
            }
        }

        for (var i = 0; i < text.Length;)
        {
            // Emphasis is checked before links.
            if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                // An unmatched "**" stays plain text; "****" yields an empty emphasis span.
                var end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                // end is at least i + 2, so this test only rules out a missing closing pair.
                if (end > 0)
                {
                    FlushPlain();
                    spans.Add(new LegalSpan(text[(i + 2)..end], Bold: true, Link: null));
                    i = end + 2;
                    continue;
                }
            }

            // A "[" that does not open an https link is appended as plain text on the next line.
            if (text[i] == '[' && TryReadLink(text, i, out var label, out var target, out var after))
            {
                FlushPlain();
                spans.Add(new LegalSpan(label, Bold: false, Link: target));
                i = after;
                continue;
            }

            plain.Append(text[i]);
            i++;
        }

        FlushPlain();
        return spans;
    }

    /// <summary>1, 2 or 3 when the line opens with that many # and a space; otherwise none.</summary>
    private static int? HeadingLevel(string line)
    {
        var hashes = 0;
        while (hashes < line.Length && line[hashes] == '#')
            hashes++;
        // Four or more hashes, or hashes with no space after them, fall through to prose.
        return hashes is >= 1 and <= 3 && hashes < line.Length && line[hashes] == ' ' ? hashes : null;
    }

    private static bool IsListItem(string line) => line.StartsWith("- ", StringComparison.Ordinal);

    /// <summary>
    /// Length above 1 keeps a lone "|" out, because SplitCells drops the first and last characters.
    /// </summary>
    private static bool IsTableRow(string line) => line.Length > 1 && line.StartsWith('|') && line.EndsWith('|');

    private static string[] SplitCells(string row) =>
        row[1..^1].Split('|').Select(cell => cell.Trim()).ToArray();

    /// <summary>A row of dashes, optionally with alignment colons — "---", ":---:", "--:" are all accepted.</summary>
    private static bool IsDelimiterCell(string cell) =>
        cell.Length >= 3 && cell.Trim(':').Length > 0 && cell.Trim(':').All(c => c == '-');

    /// <summary>"[label](https://…)" from <paramref name="start"/>; plain text when it is anything else.</summary>
    private static bool TryReadLink(string text, int start, out string label, out string target, out int after)
    {
        label = target = string.Empty;
        after = start;

        var separator = text.IndexOf("](", start + 1, StringComparison.Ordinal);
        if (separator < 0)
            return false;

        var closing = text.IndexOf(')', separator + 2);
        if (closing < 0)
            return false;

        // Only secure web links.
        var candidate = text[(separator + 2)..closing];
        if (!candidate.StartsWith("https://", StringComparison.Ordinal))
            return false;

        label = text[(start + 1)..separator];
        target = candidate;
        after = closing + 1;
        return true;
    }
}
