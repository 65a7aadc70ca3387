/*
 * Builds small .odt documents through subclasses of TestRenderer, each overriding
 * RenderDocumentContent with the renderer's helpers, and checks the rendered content XML with
 * XPath. Render runs a renderer with a default context and parses the result into XML plus a
 * namespace manager. StyleAttribute follows an element's style-name to the automatic style it
 * names and reads one attribute from a child of that style. Tables, paragraphs, copied template
 * styles, and fields with annotations each get a subclass and a fact. The last fact instead
 * creates the document, renders content into it directly and saves it to a temp file.
 */
using System.Xml;
using AODL.Document.Content.Tables;
using AODL.Document.TextDocuments;
using QuaraNo.Common.Aodl.Aodl;
using QuaraNo.Common.Aodl.Extensions;
using QuaraNo.Common.aodl;
using QuaraNo.Common.IO;
using Xunit;

namespace QuaraNo.Common.Tests;

/// <summary>Subclasses that build their own document from the renderer's helpers, as a caller writes them.</summary>
public class DocumentTests
{
    /// <summary>
    /// A fresh DefaultRendererContext leaves BasePath unset; TestRenderer.Part turns the render
    /// result into the XML the facts query and a namespace manager for its prefixes.
    /// </summary>
    private static (XmlDocument Xml, XmlNamespaceManager Ns) Render(TestRenderer renderer)
    {
        return TestRenderer.Part(renderer.RenderDocument(new DefaultRendererContext()));
    }

    /// <summary>
    /// Gives null when the xpath matches nothing, so facts can assert that an attribute is absent.
    /// </summary>
    private static string Attribute(XmlNode node, string xpath, XmlNamespaceManager ns)
    {
        return node.SelectSingleNode(xpath, ns)?.Value;
    }

    /// <summary>The attribute of the automatic style that the element at xpath names.</summary>
    private static string StyleAttribute((XmlDocument Xml, XmlNamespaceManager Ns) part, string xpath, string styleAttribute)
    {
        // The xpath must match an element, since the cast and GetAttribute follow without a check.
        var element = (XmlElement)part.Xml.SelectSingleNode(xpath, part.Ns)!;
        // style-name is read in the element's own namespace, so a table:table gives its
        // table:style-name and a text:span its text:style-name.
        var name = element.GetAttribute("style-name", element.NamespaceURI);
        return Attribute(part.Xml, $"//office:automatic-styles/style:style[@style:name='{name}']/*/@{styleAttribute}", part.Ns);
    }

    private class TableReport : TestRenderer
    {
        public override void RenderDocumentContent(IOdtRendererContext context, TextDocument document)
        {
            var table = NewTable(context, document);
            var widths = new[] { 6f, 3f };
            AddColumns(context, table, widths, CalculateRelativeWidth(widths));
            var row = new Row(table);
            row.CellCollection.Add(CreateCellWithText(context, document, "plain", BorderStyle.Single));
            // A display name with a space is expected to come out as the template's encoded name,
            // here Heading_20_2.
            row.CellCollection.Add(CreateCellWithText(context, document, "Heading 2", "named", BorderStyle.Double));
            table.RowCollection.Add(row);
            var spanned = new Row(table);
            // The style is looked up with a null name; the fact expects Text_20_body, as for the
            // calls that pass no style, plus a column span of 2 and no top border.
            spanned.CellCollection.Add(CreateCellWithText(context, document, GetParagraphStyle(context, document, null), "spanned", BorderStyle.None, TextStyling.Bold, 2));
            table.RowCollection.Add(spanned);
            document.Content.Add(table);
        }
    }

    [Fact]
    public void TableWithColumnsAndCells()
    {
        var part = Render(new TableReport());

        // The table's style is expected to carry 0.21cm margins above and below and a width of
        // 100%.
        Assert.Equal("0.21cm 0.21cm 100%", string.Join(" ", new[] { "fo:margin-top", "fo:margin-bottom", "style:width" }.Select(a => StyleAttribute(part, "//table:table", a))));
        // With widths 6 and 3, the expected relative widths are 43690* and 21845*: the same 2:1
        // ratio, adding up to 65535.
        Assert.Equal(("6cm", "43690*"), (StyleAttribute(part, "//table:table-column[1]", "style:column-width"), StyleAttribute(part, "//table:table-column[1]", "style:rel-column-width")));
        Assert.Equal("21845*", StyleAttribute(part, "//table:table-column[2]", "style:rel-column-width"));
        // Rows come in document order, so cells[2] is the spanned cell of the second row.
        var cells = part.Xml.SelectNodes("//table:table-row/table:table-cell", part.Ns)!.Cast<XmlElement>().ToArray();
        Assert.Equal(new[] { "Text_20_body: plain", "Heading_20_2: named", "Text_20_body: spanned" },
            cells.Select(c => $"{Attribute(c, "text:p/@text:style-name", part.Ns)}: {c.InnerText}"));
        // table:table-cell[1] matches the first cell of each row, and SelectSingleNode takes the
        // first in document order, which is the plain cell.
        Assert.Equal("0.1cm", StyleAttribute(part, "//table:table-cell[1]", "fo:padding"));
        Assert.Equal("0.5pt solid #000000", StyleAttribute(part, "//table:table-row[1]/table:table-cell[1]", "fo:border-top"));
        Assert.Equal("0.75pt double #000000", StyleAttribute(part, "//table:table-row[1]/table:table-cell[2]", "fo:border-top"));
        // BorderStyle.None leaves the cell style with no fo:border-top at all, rather than a
        // border set to none.
        Assert.Null(StyleAttribute(part, "//table:table-row[2]/table:table-cell", "fo:border-top"));
        Assert.Equal("2", cells[2].GetAttribute("table:number-columns-spanned"));
        Assert.Equal("bold", StyleAttribute(part, "//table:table-row[2]//text:span", "fo:font-weight"));
    }

    private class ParagraphReport : TestRenderer
    {
        public override void RenderDocumentContent(IOdtRendererContext context, TextDocument document)
        {
            var first = CreateParagraph(context, document);
            // The newline splits the text: the fact expects a span, a line-break and a second
            // span, and checks the bold red styling on the span after the break.
            AddText(context, first, "red\nnext", TextStyling.Bold, "#ff0000");
            AddTab(first);
            // With null styling, CreateContent is expected to give a bare text node, the trailing
            // #text.
            first.TextContent.Add(CreateContent(document, context, "plain", null));
            document.Content.Add(first);
            var named = CreateParagraph(context, document, "Heading 1");
            // TextStyling.None also gives a bare text node rather than a span.
            AddText(context, named, "head", TextStyling.None);
            document.Content.Add(named);
            // Two paragraphs with neither a style name nor children, the two ": " entries.
            AddSpacingParagraphs(document, 2);
            // The lower-case name is expected to resolve to the template's Text_20_body style.
            var cleared = CreateParagraph(context, document, GetParagraphStyle(context, document, "text body"));
            AddText(context, cleared, "gone", TextStyling.Italic);
            // Clearing removes the italic text, so the paragraph keeps its style but has no
            // children.
            ClearParagraph(cleared);
            document.Content.Add(cleared);
        }
    }

    [Fact]
    public void ParagraphsWithTextTabsSpacingAndClearing()
    {
        var part = Render(new ParagraphReport());

        var paragraphs = part.Xml.SelectNodes("//office:text/text:p", part.Ns)!.Cast<XmlElement>().ToArray();
        Assert.Equal(new[] { "Text_20_body: span line-break span tab #text", "Heading_20_1: #text", ": ", ": ", "Text_20_body: " },
            paragraphs.Select(p => $"{p.GetAttribute("text:style-name")}: {string.Join(" ", p.ChildNodes.Cast<XmlNode>().Select(c => c.LocalName))}"));
        // The line-break and tab add no characters to InnerText.
        Assert.Equal("rednextplain", paragraphs[0].InnerText);
        Assert.Equal(("bold", "#ff0000"), (StyleAttribute(part, "//text:span[.='next']", "fo:font-weight"), StyleAttribute(part, "//text:span[.='next']", "fo:color")));
    }

    private class StyleReport : TestRenderer
    {
        public Exception Unknown { get; private set; }

        public override void RenderDocumentContent(IOdtRendererContext context, TextDocument document)
        {
            // The copy is expected under a new automatic name starting with ST_, with family
            // paragraph and the template's 16pt font size kept.
            var style = NewParagraphStyle(context, document, "Heading 2");
            style.ParagraphProperties.SetMarginTop("1cm");
            style.ParagraphProperties.SetMarginBottom("0.5cm");
            style.ParagraphProperties.SetMarginLeft("2cm");
            style.ParagraphProperties.SetMarginRight("3cm");
            var paragraph = CreateParagraph(context, document, style);
            AddText(context, paragraph, "indented", null);
            document.Content.Add(paragraph);
            // Record.Exception stores the error and lets rendering go on; if nothing is thrown,
            // Unknown stays null and the message assertion fails.
            Unknown = Record.Exception(() => NewParagraphStyle(context, document, "No Such Style"));
        }
    }

    [Fact]
    public void NewParagraphStyleCopiesATemplateStyle()
    {
        var renderer = new StyleReport();
        var part = Render(renderer);

        // Picks the automatic style whose style:name equals the style-name of the text:p, compared
        // inside the predicate.
        var style = part.Xml.SelectSingleNode("//office:automatic-styles/style:style[@style:name=//text:p/@text:style-name]", part.Ns)!;
        Assert.StartsWith("ST_", Attribute(style, "@style:name", part.Ns));
        Assert.Equal(("paragraph", "16pt"), (Attribute(style, "@style:family", part.Ns), Attribute(style, "style:text-properties/@fo:font-size", part.Ns)));
        Assert.Equal("1cm 0.5cm 2cm 3cm", string.Join(" ", new[] { "top", "bottom", "left", "right" }.Select(m => Attribute(style, $"style:paragraph-properties/@fo:margin-{m}", part.Ns))));
        Assert.Equal("Style 'No Such Style'not found", renderer.Unknown?.Message);
    }

    private class CommentReport : TestRenderer
    {
        public override void RenderDocumentContent(IOdtRendererContext context, TextDocument document)
        {
            var paragraph = CreateParagraph(context, document);
            AddText(context, paragraph, "Page ", null);
            // The fact expects a text:page-number element directly inside the paragraph.
            paragraph.Content.Add(new FieldText(document, "page-number"));
            paragraph.Content.Add(new AnnotationText(document, "a remark"));
            document.Content.Add(paragraph);
        }
    }

    [Fact]
    public void CommentAndFieldArePlacedInTheParagraph()
    {
        var part = Render(new CommentReport());

        var paragraph = part.Xml.SelectSingleNode("//office:text/text:p", part.Ns)!;
        Assert.NotNull(paragraph.SelectSingleNode("text:page-number", part.Ns));
        var annotation = paragraph.SelectSingleNode("office:annotation", part.Ns)!;
        Assert.Equal("a remark", annotation.SelectSingleNode("text:p/text:span", part.Ns)!.InnerText);
        // The author and date are filled in without any being given here: the author as Unknown
        // Author and a date that DateTime.TryParse accepts.
        Assert.Equal("Unknown Author", annotation.SelectSingleNode("dc:creator", part.Ns)!.InnerText);
        Assert.True(DateTime.TryParse(annotation.SelectSingleNode("dc:date", part.Ns)!.InnerText, out _));
    }

    [Fact]
    public void SaveWritesTheDocumentAndRefreshesTheFile()
    {
        // A unique path in the temp folder; the file does not exist until Save writes it.
        var file = new FileInfo(PathHelpers.GetTempFileName("odt"));
        var renderer = new CommentReport();
        using (var document = renderer.CreateDocument())
        {
            // RenderDocument is skipped and the document is filled directly, so Save is what
            // writes the file.
            renderer.RenderDocumentContent(new DefaultRendererContext(), document);
            // Saving happens inside the using block, before the document is disposed.
            file.Save(document);
        }

        Assert.True(file.Exists && file.Length > 0);
        // The content text ahead of the annotation's author must be just "Page ", so the
        // page-number field adds no text.
        Assert.Equal("Page ", TestRenderer.Part(file).Xml.DocumentElement!.InnerText.Split("Unknown Author")[0]);
    }
}
