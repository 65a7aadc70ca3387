/*
 * Creates a meta:user-defined element for a document's metadata, with its name attribute set to
 * the given field name. It is exposed through IContent like ordinary content. The element belongs
 * to the metadata XmlDocument rather than the content document, so it can only be placed in the
 * metadata tree.
 */
using AODL.Document.Content;
using AODL.Document.Styles;
using AODL.Document;
using System.Xml;
using QuaraNo.Common.aodl;

namespace QuaraNo.Common.Aodl.Aodl
{
    /// <summary>
    /// Field MetaDataText class
    /// is as same as Fieldtext but als with an user defined namespace
    /// </summary>
    public class MetaFieldText : IContent
    {
        /// <summary>
        /// Development class to create
        /// a Userdefined MetaFieldtext.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="fieldName"></param>
        public MetaFieldText(IDocument document, string fieldName)
        {
            Document = document;
            // Uses the XmlDocument extension CreateNode, so the "meta" prefix resolves through
            // AODL's namespace table.
            XmlDocument meta = Document.DocumentMetadata.Meta;
            XmlNode element = meta.CreateNode("user-defined", "meta");
            // This is the framework overload that takes a name and a namespace URI. It creates
            // "name" in the meta namespace with no prefix of its own, and the URI is read from the
            // new element.
            XmlAttribute nameAttribute = meta.CreateAttribute("name", element.GetNamespaceOfPrefix("meta"));
            nameAttribute.Value = fieldName;
            element.Attributes.Append(nameAttribute);
            // The element is not appended to the metadata tree here; the caller inserts it.
            Node = element;
        }

        #region IContent Members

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
        /// Gets or sets the style.
        /// </summary>
        /// <value>The style.</value>
        public IStyle Style { get; set; }

        /// <summary>
        /// Gets or sets the name of the style.
        /// </summary>
        /// <value>The name of the style.</value>
        public string StyleName { get; set; }

        #endregion
    }
}
