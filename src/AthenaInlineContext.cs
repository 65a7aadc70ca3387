/*
 * Carries the values passed to a DefaultRendererContext.OnHtmlInline callback: the document,
 * paragraph and renderer context being written, the current inline node, and its depth, styling
 * and colour.
 */
using AODL.Document.Content.Text;
using AODL.Document.TextDocuments;
using Markdig.Syntax.Inlines;

namespace QuaraNo.Common.aodl;

/// <summary>
/// Provides the arguments for the <see cref="DefaultRendererContext.OnHtmlInline"/> event.
/// </summary>
public class AthenaInlineContext
{
    public int Depth { get; set; }
    public TextDocument odtDocument { get; set; }
    public IOdtRendererContext renderContext { get; set; }
    public Paragraph odtParagraph { get; set; }
    public Inline child { get; set; }
    public TextStyling? styling { get; set; }
    public string color { get; set; }
}
