/*
 * Builds an office:annotation element for an AODL document. It carries loext:resolved="false", a
 * fixed dc:creator, and a dc:date taken from the local clock. The comment text sits in a text:span
 * inside a text:p. Style and StyleName are never set here.
 */
using AODL.Document.Content;
using AODL.Document.Styles;
using AODL.Document;
using System.Xml;

namespace QuaraNo.Common.Aodl.Aodl
{
    public class AnnotationText : IContent
    {
        public AnnotationText(IDocument document, string comment)
        {
            Document = document;
            Node = document.CreateNode("annotation", "office");
            XmlAttribute attrResolved = document.CreateAttribute("resolved", "loext");
            attrResolved.Value = "false";
            Node.Attributes.Append(attrResolved);

            XmlNode nodeAuthor = document.CreateNode("creator", "dc");
            nodeAuthor.InnerText = "Unknown Author";
            Node.AppendChild(nodeAuthor);

            XmlNode nodeDate = document.CreateNode("date", "dc");
            // The timestamp is taken once, when the object is built, not when the document is
            // saved.
            nodeDate.InnerText = DateTime.Now.ConvertDateToW3CTime();
            Node.AppendChild(nodeDate);

            XmlNode paragraph = document.CreateNode("p", "text");
            XmlNode span = document.CreateNode("span", "text");
            span.InnerText = comment;
            paragraph.AppendChild(span);
            Node.AppendChild(paragraph);
        }

        public IDocument Document { get; set; }
        public XmlNode Node { get; set; }
        public string StyleName { get; set; }
        public IStyle Style { get; set; }
    }
}
