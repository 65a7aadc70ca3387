/*
 * Stand-in for AODL's styles and their properties, written from this repo's callers and not from
 * AODL's source. A style wraps its style:style element; a properties object wraps the style's
 * style:*-properties child (found or created), and each setter writes the ODF attribute it names.
 */
using System.Collections.ObjectModel;
using System.Xml;
using AODL.Document.Styles.Properties;
using AODL.Document.TextDocuments;

namespace AODL.Document.Styles
{
    public interface IStyle
    {
        IDocument Document { get; }
        XmlNode Node { get; set; }
        string StyleName { get; set; }
    }

    /// <summary>A style of the document, over its XML element.</summary>
    public class StyleBase : IStyle
    {
        public StyleBase(IDocument document, XmlNode node)
        {
            Document = document;
            Node = node;
        }

        public StyleBase(IDocument document, string styleName, string family) : this(document, document.CreateNode("style", "style"))
        {
            StyleName = styleName;
            TextDocumentHelper.SetAttribute(Node, "style:family", family);
        }

        public IDocument Document { get; }
        public XmlNode Node { get; set; }

        public string StyleName
        {
            get => Node.Attributes["style:name"]?.Value;
            set => TextDocumentHelper.SetAttribute(Node, "style:name", value);
        }

        /// <summary>Puts a copy of the given properties in place of this style's own.</summary>
        protected void ReplaceProperties(PropertiesBase current, PropertiesBase properties)
        {
            Node.ReplaceChild(Node.OwnerDocument.ImportNode(properties.Node, true), current.Node);
        }

    }

    /// <summary>The automatic styles of content.xml: an added style's node is appended there.</summary>
    public class StyleCollection(XmlNode owner) : Collection<IStyle>
    {
        protected override void InsertItem(int index, IStyle item)
        {
            if (item.Node.OwnerDocument != owner.OwnerDocument) item.Node = owner.OwnerDocument.ImportNode(item.Node, true);
            owner.AppendChild(item.Node);
            base.InsertItem(index, item);
        }
    }

    public class ParagraphStyle(IDocument document, XmlNode node) : StyleBase(document, node)
    {
        public string StyleDisplayName => Node.Attributes["style:display-name"]?.Value;
        public ParagraphProperties ParagraphProperties => new(this);
    }

    public class TextStyle(IDocument document, string styleName) : StyleBase(document, styleName, "text")
    {
        public TextProperties TextProperties
        {
            get => new(this);
            set => ReplaceProperties(new TextProperties(this), value);
        }
    }

    public class TableStyle(IDocument document, string styleName) : StyleBase(document, styleName, "table")
    {
        public TableProperties TableProperties => new(this);
    }

    public class ColumnStyle(IDocument document, string styleName) : StyleBase(document, styleName, "table-column")
    {
        public ColumnProperties ColumnProperties => new(this);
    }

    public class CellStyle(IDocument document, string styleName) : StyleBase(document, styleName, "table-cell")
    {
        public CellProperties CellProperties => new(this);
    }

    public class FrameStyle(IDocument document, string styleName) : StyleBase(document, styleName, "graphic")
    {
        public GraphicProperties GraphicProperties
        {
            get => new(this);
            set => ReplaceProperties(new GraphicProperties(this), value);
        }
    }
}

namespace AODL.Document.Styles.Properties
{
    public abstract class PropertiesBase
    {
        protected PropertiesBase(IStyle style, string name)
        {
            Style = style;
            Node = style.Node.SelectSingleNode("style:" + name, style.Document.NamespaceManager)
                   ?? style.Node.AppendChild(TextDocumentHelper.CreateElement(style.Node.OwnerDocument, "style:" + name));
        }

        public IStyle Style { get; }
        public XmlNode Node { get; }

        protected void Set(string qualifiedName, string value) => TextDocumentHelper.SetAttribute(Node, qualifiedName, value);
    }

    public class TextProperties(IStyle style) : PropertiesBase(style, "text-properties")
    {
        public string Bold { set => Set("fo:font-weight", value); }
        public string Italic { set => Set("fo:font-style", value); }
        public string Underline { set => Set("style:text-underline-style", value); }
        public string TextLineThrough { set => Set("style:text-line-through-style", value); }
        public string BackgroundColor { set => Set("fo:background-color", value); }
        public string Position { set => Set("style:text-position", value); }
        public string FontColor { set => Set("fo:color", value); }
    }

    public class ParagraphProperties(IStyle style) : PropertiesBase(style, "paragraph-properties");

    public class TableProperties(IStyle style) : PropertiesBase(style, "table-properties")
    {
        public string Width { set => Set("style:width", value); }
    }

    public class ColumnProperties(IStyle style) : PropertiesBase(style, "table-column-properties")
    {
        public string Width { set => Set("style:column-width", value); }
        public string RelativeWidth { set => Set("style:rel-column-width", value); }
    }

    public class CellProperties(IStyle style) : PropertiesBase(style, "table-cell-properties")
    {
        public string Padding { set => Set("fo:padding", value); }
        public string BorderTop { set => Set("fo:border-top", value); }
    }

    public class GraphicProperties(IStyle style) : PropertiesBase(style, "graphic-properties")
    {
        public string Wrap { set => Set("style:wrap", value); }
        public string MarginBottom { set => Set("fo:margin-bottom", value); }
    }
}
