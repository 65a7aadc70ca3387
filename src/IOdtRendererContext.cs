/*
 * Contract for the shared state a renderer uses while writing ODT content. It holds counters,
 * paragraph and table style names, a base path, line-break handling, an inline-HTML callback, and
 * a factory for text styles.
 */
using AODL.Document.Content.Text;
using AODL.Document.Styles;
using AODL.Document.TextDocuments;

namespace QuaraNo.Common.aodl
{
    public interface IOdtRendererContext
    {
        int ElementCount { get; set; }
        int MissingFiles { get; set; }
        string ParagraphDefaultText { get; set; }
        string ParagraphCodeBlock { get; set; }
        string DefaultTableStyle { get; set; }

        /// <summary>
        /// The styling flags are passed by ref, so an implementation may replace the caller's
        /// value.
        /// </summary>
        TextStyle TextStyle(TextDocument document, ref TextStyling? styling);

        string BasePath { get; set; }
        string ParagraphQuestionHeading { get; set; }
        bool? HonorLineBreaks { get; set; }
        Action<AthenaInlineContext>? OnHtmlInline { get; set; }
    }
}
