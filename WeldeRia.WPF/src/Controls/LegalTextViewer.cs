using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WeldeRia.Domain.Legal;

namespace WeldeRia.WPF.Controls;

/// <summary>
/// Renders the shared legal document model as a block tree a WPF
/// <see cref="FlowDocumentScrollViewer"/> lays out, keeping headings, lists,
/// tables, bold spans and links of the source document.
///
/// Built in code rather than as a XAML template: the whole portable document
/// model is the input, and driving a generator off it keeps the markup in one
/// language.
/// </summary>
public sealed class LegalTextViewer : FlowDocumentScrollViewer
{
    /// <summary>
    /// Any change to Blocks rebuilds the whole document; the callback does nothing until the
    /// control has loaded.
    /// </summary>
    public static readonly DependencyProperty BlocksProperty = DependencyProperty.Register(
        nameof(Blocks),
        typeof(IReadOnlyList<LegalBlock>),
        typeof(LegalTextViewer),
        new PropertyMetadata(null, static (d, _) => ((LegalTextViewer)d).Render()));

    public LegalTextViewer()
    {
        IsToolBarVisible = false;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        // Rendering waits for Loaded so the document picks up the viewer's
        // font and the window's resources.
        Loaded += (_, _) => Render();
    }

    public IReadOnlyList<LegalBlock>? Blocks
    {
        get => (IReadOnlyList<LegalBlock>?)GetValue(BlocksProperty);
        set => SetValue(BlocksProperty, value);
    }

    private void Render()
    {
        // Before Loaded the viewer has no resolved font or resources, so the Loaded handler
        // performs the first render instead.
        if (Blocks is null || !IsLoaded) return;

        // SetResourceReference rather than a constant color: TextElement is not
        // a FrameworkElement, so in a dark theme plain black body text would
        // otherwise stay black while the rest of the window inverted.
        var document = new FlowDocument
        {
            FontFamily = FontFamily,
            FontSize = FontSize,
            PagePadding = new Thickness(20, 12, 20, 16),
            TextAlignment = TextAlignment.Left,
        };
        document.SetResourceReference(TextElement.ForegroundProperty, "MaterialDesign.Brush.Foreground");

        foreach (var block in Blocks)
        {
            // An unknown block type becomes an empty paragraph so one unsupported block never
            // stops the rest from showing.
            document.Blocks.Add(block switch
            {
                LegalHeading heading => RenderHeading(heading, FontSize),
                LegalList list => RenderList(list),
                LegalTable table => RenderTable(table),
                LegalParagraph paragraph => RenderParagraph(paragraph.Spans, new Thickness(0, 0, 0, 10)),
                _ => new Paragraph(),
            });
        }

        // The document is swapped in only once it is complete, so the viewer never lays out a
        // half-built tree.
        Document = document;
    }

    /// <summary>
    /// Levels one and two get a larger size and more space above, e.g. a 14pt base gives 17pt with
    /// an 18 top margin, deeper levels 15pt with 10.
    /// </summary>
    private static Paragraph RenderHeading(LegalHeading heading, double textSize) => new(new Run(heading.Text))
    {
        FontSize = textSize + (heading.Level <= 2 ? 3 : 1),
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, heading.Level <= 2 ? 18 : 10, 0, 6),
    };

    private static List RenderList(LegalList list)
    {
        var result = new List
        {
            MarkerStyle = TextMarkerStyle.Disc,
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(22, 0, 0, 0),
        };

        foreach (var item in list.Items)
        {
            result.ListItems.Add(new ListItem(RenderParagraph(item, new Thickness(0, 0, 0, 4))));
        }

        return result;
    }

    private static Table RenderTable(LegalTable table)
    {
        var result = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 12) };
        result.SetResourceReference(Block.BorderBrushProperty, "DividerBrush");
        // The column count is taken from the first row only; an empty table declares no columns.
        var columns = table.Rows.Count > 0 ? table.Rows[0].Count : 0;

        // Only the outer top/left edge comes from the table; each cell then
        // draws its own right and bottom rule, so internal borders are not
        // doubled.
        result.BorderThickness = new Thickness(1, 1, 0, 0);

        // WPF needs the columns declared up front; their widths are left to it.
        for (var i = 0; i < columns; i++)
        {
            result.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        for (var i = 0; i < table.Rows.Count; i++)
        {
            var row = new TableRow();
            // The first row is treated as the header and rendered semi-bold.
            if (i == 0)
            {
                row.FontWeight = FontWeights.SemiBold;
            }

            foreach (var cell in table.Rows[i])
            {
                var wpfCell = new TableCell(RenderParagraph(cell, new Thickness(0)))
                {
                    Padding = new Thickness(8, 6, 8, 6),
                    BorderThickness = new Thickness(0, 0, 1, 1),
                };
                // Cells take the same divider brush as the table so inner and outer rules match in
                // every theme.
                wpfCell.SetResourceReference(TableCell.BorderBrushProperty, "DividerBrush");
                row.Cells.Add(wpfCell);
            }

            group.Rows.Add(row);
        }

        result.RowGroups.Add(group);
        return result;
    }

    private static Paragraph RenderParagraph(IReadOnlyList<LegalSpan> spans, Thickness margin)
    {
        var result = new Paragraph { Margin = margin };
        foreach (var span in spans)
        {
            result.Inlines.Add(RenderInline(span));
        }

        return result;
    }

    private static Inline RenderInline(LegalSpan span)
    {
        var run = new Run(span.Text);
        if (span.Bold)
        {
            run.FontWeight = FontWeights.SemiBold;
        }

        if (span.Link is null)
        {
            return run;
        }

        // Outside a navigation host a hyperlink does not navigate by itself,
        // so the link is handed to the default browser.
        var link = new Hyperlink(run) { NavigateUri = new Uri(span.Link) };
        link.SetResourceReference(FrameworkContentElement.StyleProperty, "WebLink");
        link.RequestNavigate += static (_, e) =>
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking it handled keeps WPF from also trying to navigate on its own.
            e.Handled = true;
        };

        return link;
    }
}
