/*
 * Checks LegalText, which reads a small markdown subset into blocks (headings, paragraphs, lists
 * and tables) whose text is split into spans. It is tested both on the terms embedded as
 * TermsOfUse.Text and on short inputs. It also checks that TermsOfUse asks for acceptance while
 * the accepted version is older than its Version.
 */
using WeldeRia.Domain.Legal;

namespace WeldeRia.Tests.Domain.Legal;

public class LegalTextTests
{
    // Job 1: the terms shown for acceptance are read from the document embedded in the program.
    [Fact]
    public void The_embedded_terms_parse_into_headings_a_list_with_emphasis_and_a_table()
    {
        var blocks = LegalText.Parse(TermsOfUse.Text);

        var headings = blocks.OfType<LegalHeading>().ToList();
        Assert.Equal((1, "Términos de uso de WeldeRia"), (headings[0].Level, headings[0].Text));
        Assert.All(headings.Skip(1), heading => Assert.Equal(2, heading.Level));
        var list = Assert.Single(blocks.OfType<LegalList>());
        Assert.Equal(3, list.Items.Count);
        Assert.Contains(list.Items[2], span => span is { Bold: true, Text: "copias de seguridad" });
        var table = Assert.Single(blocks.OfType<LegalTable>());
        Assert.Equal(3, table.Rows.Count);
        Assert.Equal("Pro", table.Rows[2][0].Single().Text);
        Assert.True(TermsOfUse.IsAcceptanceDue(TermsOfUse.Version - 1));
        Assert.False(TermsOfUse.IsAcceptanceDue(TermsOfUse.Version));
    }

    [Fact]
    public void Only_https_links_become_links_and_an_unclosed_emphasis_stays_text()
    {
        // Only the https link becomes a span with a Link; the http link and the unclosed ** stay
        // inside one literal text span.
        var spans = LegalText.ParseSpans("Ver [el sitio](https://welderia.example) o [otro](http://x.example) **sin cerrar");

        Assert.Equal(
        [
            new("Ver "), new("el sitio", Link: "https://welderia.example"),
            new LegalSpan(" o [otro](http://x.example) **sin cerrar"),
        ], spans);
    }

    /// <summary>
    /// Four hashes, or a hash with no space after it, read as a paragraph, while "# - x" stays a
    /// heading rather than becoming a list; the table lines end in CRLF and still give one table.
    /// </summary>
    [Theory]
    [InlineData("#### Cuatro", typeof(LegalParagraph))]
    [InlineData("#Pegado", typeof(LegalParagraph))]
    [InlineData("### Tres", typeof(LegalHeading))]
    [InlineData("# - x", typeof(LegalHeading))]
    [InlineData("|a|b|\r\n|---|:-:|\r\n|1|2|", typeof(LegalTable))]
    public void The_markdown_subset_reads_each_line_as_one_kind_of_block(string markdown, Type kind)
        => Assert.IsType(kind, Assert.Single(LegalText.Parse(markdown)));

    [Fact]
    public void A_blank_line_splits_lists_and_prose_lines_join_into_one_paragraph()
    {
        // The blank line closes the first list, so the result is two lists and one paragraph, and
        // the two prose lines are joined with a space.
        var blocks = LegalText.Parse("- uno\n\n- dos\nuna línea\notra línea");

        Assert.Equal(3, blocks.Count);
        Assert.Equal("una línea otra línea", Assert.Single(((LegalParagraph)blocks[2]).Spans).Text);
    }
}
