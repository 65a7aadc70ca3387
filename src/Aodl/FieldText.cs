/*
 * Wraps a single empty element in the "text" namespace, named by the caller, as AODL content. For
 * example, fieldName "page-number" produces text:page-number. It has no attributes, children or
 * style until the caller adds them.
 */
using AODL.Document.Content;
using AODL.Document.Styles;
using AODL.Document;
using System.Xml;

namespace QuaraNo.Common.Aodl.Aodl
{
    /// <summary>
    /// Field Text class
    /// </summary>
    public class FieldText : IContent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FieldText"/> class.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="fieldName">Name of the field.</param>
        public FieldText(IDocument document, string fieldName)
        {
            Document = document;
            // The document must be non-null, because the element is created through it right away.
            // The element is not inserted anywhere; the caller places Node.
            Node = document.CreateNode(fieldName, "text");
        }

        /// <summary>
        /// Gets or sets the document.
        /// </summary>
        /// <value>The document.</value>
        public IDocument Document { get; set; }

        /// <summary>
        /// Gets or sets the node.
        /// </summary>
        /// <literal>Node (INode)</literal>
        /// <value>The node.</value>
        public XmlNode Node { get; set; }

        /// <summary>
        /// Gets or sets the name of the style.
        /// </summary>
        /// <value>The name of the style.</value>
        public string StyleName { get; set; }

        /// <summary>
        /// Gets or sets the style.
        /// </summary>
        /// <value>The style.</value>
        public IStyle Style { get; set; }
    }
}
