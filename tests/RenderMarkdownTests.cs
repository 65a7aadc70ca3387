/*
 * Tests how markdown blocks and inlines map to ODF paragraphs, lists and spans, and what happens
 * when a markdown construct has no mapping. Render converts the markdown with a default or given
 * context and loads content.xml. Paragraphs and SpanStyle then reduce the result to strings that
 * are easy to compare. A few tests cover the context options, the string output, the base document
 * content, and the error messages for a bad template or style.
 */
using System.Xml;
using Markdig.Syntax.Inlines;
using QuaraNo.Common.aodl;
using Xunit;

namespace QuaraNo.Common.Tests;

public class RenderMarkdownTests
{
    /// <summary>
    /// A null context falls back to a new DefaultRendererContext, so tests only pass one when they
    /// need to change an option.
    /// </summary>
    private static (XmlDocument Xml, XmlNamespaceManager Ns) Render(string markdown, DefaultRendererContext context = null)
    {
        return TestRenderer.Part(new TestRenderer().RenderMarkdown(context ?? new DefaultRendererContext(), markdown));
    }

    /// <summary>
    /// The descendant axis also picks up paragraphs nested inside list items. InnerText drops
    /// line-break and space elements, which is why broken lines appear run together in the output.
    /// </summary>
    private static string[] Paragraphs((XmlDocument Xml, XmlNamespaceManager Ns) part)
    {
        return part.Xml.SelectNodes("//office:text//text:p", part.Ns)!.Cast<XmlElement>()
            .Select(p => $"{p.GetAttribute("text:style-name")}: {p.InnerText}").ToArray();
    }

    /// <summary>The attributes of the text properties of the span that holds the text, as "name=value" joined.</summary>
    private static string SpanStyle((XmlDocument Xml, XmlNamespaceManager Ns) part, string text)
    {
        // Selects the first span whose whole text equals the given text exactly.
        var span = (XmlElement)part.Xml.SelectSingleNode($"//text:span[.='{text}']", part.Ns)!;
        var properties = part.Xml.SelectSingleNode($"//style:style[@style:name='{span.GetAttribute("text:style-name")}']/style:text-properties", part.Ns)!;
        return string.Join(" ", properties.Attributes!.Cast<XmlAttribute>().Select(a => $"{a.Name}={a.Value}"));
    }

    [Fact]
    public void HeadingAndParagraphBecomeStyledParagraphs()
    {
        // An ATX level-1 heading maps to Heading_20_1, and plain text maps to Text_20_body.
        Assert.Equal(new[] { "Heading_20_1: Title", "Text_20_body: Some text." }, Paragraphs(Render("# Title\n\nSome text.")));
    }

    [Fact]
    public void HeadingLevelsBeyondFiveFallBackToTheDefaultStyle()
    {
        // Level 5 still gets Heading_20_5, but level 6 is expected to render as a body paragraph.
        Assert.Equal(new[] { "Heading_20_5: five", "Text_20_body: six" }, Paragraphs(Render("##### five\n\n###### six")));
    }

    [Fact]
    public void CodeBlockLinesEndInLineBreaks()
    {
        // The fenced block and the four-space indented block both become Preformatted_20_Text
        // paragraphs.
        var part = Render("```\nline 1\nline 2\n```\n\nText\n\n    indented");

        Assert.Equal(new[] { "Preformatted_20_Text: line 1line 2", "Text_20_body: Text", "Preformatted_20_Text: indented" }, Paragraphs(part));
        // Two source lines give two line-break elements, one ending each line, including the last.
        Assert.Equal(2, part.Xml.SelectNodes("//text:p[.='line 1line 2']/text:line-break", part.Ns)!.Count);
    }

    [Fact]
    public void OrderedListsAreNumberedBulletListsBulletedAndNestInTheirItem()
    {
        // An ordered list with a bullet list nested under its second item.
        var part = Render("1. one\n2. two\n   - inner\n");

        var list = (XmlElement)part.Xml.SelectSingleNode("//office:text/text:list", part.Ns)!;
        Assert.Equal(2, list.SelectNodes("text:list-item", part.Ns)!.Count);
        // The nested list sits inside the second list-item, not beside it.
        Assert.Equal("inner", list.SelectSingleNode("text:list-item[2]/text:list/text:list-item/text:p", part.Ns)!.InnerText);
        var style = part.Xml.SelectSingleNode($"//text:list-style[@style:name='{list.GetAttribute("text:style-name")}']/text:list-level-style-number[@text:level='1']", part.Ns);
        // num-format 1 means Arabic numerals at level 1 of the outer list's style.
        Assert.Equal("1", ((XmlElement)style!).GetAttribute("style:num-format"));
        var inner = (XmlElement)list.SelectSingleNode("text:list-item[2]/text:list", part.Ns)!;
        Assert.NotNull(part.Xml.SelectSingleNode($"//text:list-style[@style:name='{inner.GetAttribute("text:style-name")}']/text:list-level-style-bullet[@text:level='1']", part.Ns));
    }

    [Fact]
    public void EmphasisMapsToTextProperties()
    {
        // Bold, italic, underline, strikethrough, highlight, inline code, superscript and
        // subscript, each in its own span.
        var part = Render("**b** *i* __u__ ~~s~~ ==h== `c` x^sup^ x~sub~ ***bi***");

        Assert.Equal("fo:font-weight=bold", SpanStyle(part, "b"));
        Assert.Equal("fo:font-style=italic", SpanStyle(part, "i"));
        Assert.Equal("style:text-underline-style=solid", SpanStyle(part, "u"));
        Assert.Equal("style:text-line-through-style=solid", SpanStyle(part, "s"));
        Assert.Equal("fo:background-color=#ffff00", SpanStyle(part, "h"));
        Assert.Equal("fo:background-color=#f0f0f0", SpanStyle(part, "c"));
        Assert.Equal("style:text-position=super", SpanStyle(part, "sup"));
        Assert.Equal("style:text-position=sub", SpanStyle(part, "sub"));
        // Nested bold and italic share one span, whose style carries both properties.
        Assert.Equal("fo:font-weight=bold fo:font-style=italic", SpanStyle(part, "bi"));
    }

    [Fact]
    public void InlineHtmlStylesUntilItsClosingTag()
    {
        // Inline HTML tags open a style that lasts until the matching closing tag. Unknown tags
        // such as say keep their text but add no styling.
        var part = Render("a <u>under</u> b <a href=\"x\">link</a> c <font color=#ff0000>red</font> d <say>said</say> e");

        Assert.Equal("style:text-underline-style=solid", SpanStyle(part, "under"));
        // The link span gets a fixed colour, whatever the href.
        Assert.Equal("fo:color=#187cc5", SpanStyle(part, "link"));
        Assert.Equal("fo:color=#ff0000", SpanStyle(part, "red"));
        Assert.Equal(new[] { "Text_20_body: a under b link c red d said e" }, Paragraphs(part));
        // Only u, a and font produce spans, giving three in total.
        Assert.Equal(3, part.Xml.SelectNodes("//text:span", part.Ns)!.Count);
    }

    [Fact]
    public void SoftLineBreakIsASpaceUnlessLineBreaksAreHonored()
    {
        // By default a soft line break becomes a single text:s space element.
        var plain = Render("one\ntwo");
        Assert.Equal(1, plain.Xml.SelectNodes("//text:p/text:s", plain.Ns)!.Count);
        Assert.Empty(plain.Xml.SelectNodes("//text:p/text:line-break", plain.Ns)!);

        // With HonorLineBreaks set, the same break becomes a line-break element instead.
        var honored = Render("one\ntwo", new DefaultRendererContext { HonorLineBreaks = true });
        Assert.Equal(1, honored.Xml.SelectNodes("//text:p/text:line-break", honored.Ns)!.Count);
    }

    [Fact]
    public void LinksTablesAndQuotes()
    {
        // The link is written as its URL, not its label. Tables and block quotes fall through to a
        // placeholder paragraph that names the Markdig block type.
        Assert.Equal(new[]
        {
            "Text_20_body: see http://example.com",
            "Text_20_body: UNHANDLED BLOCK Markdig.Extensions.Tables.Table",
            "Text_20_body: UNHANDLED BLOCK Markdig.Syntax.QuoteBlock",
        }, Paragraphs(Render("see [here](http://example.com)\n\n| a | b |\n|---|---|\n| 1 | 2 |\n\n> quoted")));
    }

    [Fact]
    public void HtmlInsideEmphasisGoesToOnHtmlInline()
    {
        // HTML inside emphasis is not styled directly. Both the opening and the closing tag are
        // handed to the OnHtmlInline callback.
        var seen = new List<AthenaInlineContext>();
        Render("**a <b>x</b>**", new DefaultRendererContext { OnHtmlInline = seen.Add });

        Assert.Equal(new[] { "<b>", "</b>" }, seen.Select(c => ((HtmlInline)c.child).Tag));
        // The callback context carries the styling of the enclosing bold.
        Assert.Equal(TextStyling.Bold, seen[0].styling);
    }

    [Fact]
    public void RenderMarkdownToStringGivesTheElementsAsXml()
    {
        var text = new TestRenderer().RenderMarkdownToString("# Title\n\nbody");

        // The string holds only the paragraph elements, with no document wrapper around them. The
        // pattern allows other attributes after style-name.
        Assert.Matches("^<text:p text:style-name=\"Heading_20_1\"[^>]*>Title</text:p><text:p text:style-name=\"Text_20_body\"[^>]*>body</text:p>$", text);
    }

    [Fact]
    public void BaseRenderDocumentWritesItsPleaseOverrideParagraph()
    {
        // TestRenderer does not override RenderDocumentContent, so the base placeholder paragraph
        // is what gets written.
        var odt = new TestRenderer().RenderDocument(new DefaultRendererContext());

        Assert.Equal(new[] { "Text_20_body: Please override the renderDocumentContext" }, Paragraphs(TestRenderer.Part(odt)));
    }

    [Fact]
    public void MissingTemplateAndUnknownStyleThrow()
    {
        var renderer = new TestRenderer { TemplateDocument = new FileInfo("no-such-template.odt") };
        // A template path that does not exist fails when rendering, with a plain Exception.
        Assert.Equal("Template file does not exist", Assert.Throws<Exception>(() => renderer.RenderMarkdown(new DefaultRendererContext(), "x")).Message);

        var context = new DefaultRendererContext { ParagraphDefaultText = "No Such Style" };
        // A ParagraphDefaultText naming a style that is not in the template throws, and the
        // message includes the style name.
        Assert.Equal("Paragraph style No Such Style not found", Assert.Throws<Exception>(() => new TestRenderer().RenderMarkdown(context, "x")).Message);
    }
}
