using System;
using AODL.Document.Content.Text;
using AODL.Document.Styles;
using AODL.Document.TextDocuments;
using Markdig.Syntax.Inlines;

namespace QuaraNo.Common.aodl;

/// <summary>
/// Default class for overriding OdtRenderer renderContext members
/// Inherits <see cref="IOdtRendererContext"/>
/// </summary>
public class DefaultRendererContext: IOdtRendererContext
{
    /// <summary>
    /// Styleheading to insert to the Paragraph for a question.
    /// </summary>
    public string ParagraphQuestionHeading { get; set; }
    
    /// <summary>
    /// Paragraph style for plain text.<br/>
    /// Default: <c>Text body</c>
    /// </summary>
    public string ParagraphDefaultText { get; set; } = "Text body";
    
    /// <summary>
    /// Paragraph style for code blocks.<br/>
    /// Default: <c>Preformatted Text</c>
    /// </summary>
    public string ParagraphCodeBlock { get; set; } = "Preformatted Text";
    
    /// <summary>
    /// Default style for tables inserted to the document.<br/>
    /// Default: <c>Default Table Style</c>
    /// </summary>
    public string DefaultTableStyle { get; set; } = "Default Table Style";
    
    public int ElementCount { get; set; }

    public int MissingFiles { get; set; }
    
    public string BasePath { get; set; }
    
    public TextStyle TextStyle(TextDocument document, ref TextStyling? styling)
    {
        return null;
    }

    /// <summary>
    /// Sets whether to consider newlines in markdown embedded HTML as <c>&lt;br/&gt;</c>. By default, this is <c>false</c>.<br/>
    /// This unfortunately affects lists too. HTML lists don't support <c>&lt;br/&gt;</c> but do support newlines.
    /// </summary>
    public bool? HonorLineBreaks { get; set; }

    public Action<AthenaInlineContext> OnHtmlInline { get; set; }
}
