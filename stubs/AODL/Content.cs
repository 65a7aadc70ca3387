/*
 * Stand-in for AODL's content classes, written from this repo's callers and not from AODL's source.
 * Each is a thin wrapper over its XML element in content.xml; its ToString() is that XML. Tables,
 * columns and cells register their own automatic style; frames embed their picture on save.
 */
using System.Xml;
using AODL.Document.Styles;
using AODL.Document.TextDocuments;
using SkiaSharp;

namespace AODL.Document.Content
{
    /// <summary>Content over one XML element; its style is written as the element's style-name.</summary>
    public abstract class ContentBase : IContent
    {
        private IStyle style;

        protected ContentBase(IDocument document, XmlNode node)
        {
            Document = document;
            Node = node;
        }

        protected ContentBase(IDocument document, string qualifiedName) : this(document, document.CreateNode(qualifiedName.Split(':')[1], qualifiedName.Split(':')[0]))
        {
        }

        public IDocument Document { get; set; }
        public XmlNode Node { get; set; }

        public IStyle Style
        {
            get => style;
            set
            {
                style = value;
                StyleName = value?.StyleName;
            }
        }

        public string StyleName
        {
            get => Node.Attributes?[Node.Prefix + ":style-name"]?.Value;
            set => Set(Node.Prefix + ":style-name", value);
        }

        protected void Set(string qualifiedName, string value) => TextDocumentHelper.SetAttribute(Node, qualifiedName, value);

        /// <summary>Registers a new automatic style of the document as this element's style.</summary>
        protected T Register<T>(T newStyle) where T : IStyle
        {
            ((TextDocument)Document).Styles.Add(newStyle);
            Style = newStyle;
            return newStyle;
        }

        public override string ToString() => Node.OuterXml;
    }
}

namespace AODL.Document.Content.Text
{
    public interface IText : IContent
    {
    }

    public class SimpleText(IDocument document, string text) : ContentBase(document, ((TextDocument)document).ContentXml.CreateTextNode(text)), IText;

    public class FormatedText : ContentBase, IText
    {
        /// <summary>
        /// The name argument is ignored here and no text style is made, unlike AODL, whose
        /// FormatedText creates a TextStyle under that name and adds it to the document's styles.
        /// </summary>
        public FormatedText(IDocument document, string name, string text) : base(document, "text:span")
        {
            Node.InnerText = text;
        }
    }

    public class Paragraph : ContentBase
    {
        public Paragraph(IDocument document) : base(document, "text:p")
        {
            Content = new ContentCollection(Node);
            TextContent = new ContentCollection(Node);
            MixedContent = new ContentCollection(Node);
        }

        public ContentCollection Content { get; }
        public ContentCollection TextContent { get; }
        public ContentCollection MixedContent { get; }
    }

    public enum ListStyles
    {
        Bullet,
        Number,
    }

    /// <summary>A text:list with its own bullet or numbering list style, levels 1 to 10.</summary>
    public class List : ContentBase
    {
        public List(IDocument document, string name, ListStyles listStyle, string paragraphStyleName) : base(document, "text:list")
        {
            Content = new ContentCollection(Node);
            var styles = ((TextDocument)document).Styles;
            var style = new StyleBase(document, document.CreateNode("list-style", "text")) { StyleName = $"{name}L{styles.Count}" };
            for (var level = 1; level <= 10; level++)
            {
                var bullet = listStyle == ListStyles.Bullet;
                var levelStyle = style.Node.AppendChild(document.CreateNode(bullet ? "list-level-style-bullet" : "list-level-style-number", "text"));
                TextDocumentHelper.SetAttribute(levelStyle, "text:level", $"{level}");
                if (bullet)
                {
                    TextDocumentHelper.SetAttribute(levelStyle, "text:bullet-char", "•");
                }
                else
                {
                    TextDocumentHelper.SetAttribute(levelStyle, "style:num-suffix", ".");
                    TextDocumentHelper.SetAttribute(levelStyle, "style:num-format", "1");
                }
                var properties = levelStyle.AppendChild(document.CreateNode("list-level-properties", "style"));
                TextDocumentHelper.SetAttribute(properties, "text:space-before", $"{(level - 1) * 0.6:0.0}cm");
                TextDocumentHelper.SetAttribute(properties, "text:min-label-width", "0.6cm");
            }

            Register(style);
        }

        public ContentCollection Content { get; }
    }

    public class ListItem : ContentBase
    {
        public ListItem(IDocument document) : base(document, "text:list-item")
        {
            Content = new ContentCollection(Node);
        }

        public ContentCollection Content { get; }
    }
}

namespace AODL.Document.Content.Text.TextControl
{
    public class LineBreak(IDocument document) : ContentBase(document, "text:line-break"), Text.IText;

    public class TabStop(IDocument document) : ContentBase(document, "text:tab"), Text.IText;

    public class WhiteSpace : ContentBase, Text.IText
    {
        public WhiteSpace(IDocument document, int count) : base(document, "text:s")
        {
            Set("text:c", $"{count}");
        }
    }
}

namespace AODL.Document.Content.Tables
{
    public class Table : ContentBase
    {
        public Table(IDocument document, string name, string styleName) : base(document, "table:table")
        {
            Set("table:name", name);
            Register(new TableStyle(document, styleName));
            ColumnCollection = new ContentCollection(Node);
            RowCollection = new ContentCollection(Node);
        }

        public ContentCollection ColumnCollection { get; }
        public ContentCollection RowCollection { get; }
    }

    public class Column : ContentBase
    {
        public Column(Table table, string styleName) : base(table.Document, "table:table-column")
        {
            Register(new ColumnStyle(table.Document, styleName));
        }
    }

    public class Row : ContentBase
    {
        public Row(Table table) : base(table.Document, "table:table-row")
        {
            CellCollection = new ContentCollection(Node);
        }

        public ContentCollection CellCollection { get; }
    }

    public class Cell : ContentBase
    {
        public Cell(IDocument document, string styleName) : base(document, "table:table-cell")
        {
            Set("office:value-type", "string");
            CellStyle = Register(new CellStyle(document, styleName));
            Content = new ContentCollection(Node);
        }

        public CellStyle CellStyle { get; }
        public ContentCollection Content { get; }
    }
}

namespace AODL.Document.Content.Draw
{
    /// <summary>A draw:frame holding a draw:image of a picture that the document embeds under Pictures/.</summary>
    public class Frame : ContentBase
    {
        private readonly string graphicFile;
        private SKImageInfo? pixelSize;

        public Frame(IDocument document, string styleName, string name, string graphicFile) : base(document, "draw:frame")
        {
            this.graphicFile = graphicFile;
            RealGraphicName = Path.GetFileName(graphicFile);
            ((TextDocument)document).Pictures[RealGraphicName] = graphicFile;
            StyleName = styleName;
            Set("draw:name", name);
            var image = Node.AppendChild(document.CreateNode("image", "draw"));
            TextDocumentHelper.SetAttribute(image, "xlink:href", "Pictures/" + RealGraphicName);
            TextDocumentHelper.SetAttribute(image, "xlink:type", "simple");
            TextDocumentHelper.SetAttribute(image, "xlink:show", "embed");
            TextDocumentHelper.SetAttribute(image, "xlink:actuate", "onLoad");
        }

        public string RealGraphicName { get; }
        public FrameStyle FrameStyle => ((TextDocument)Document).Styles.OfType<FrameStyle>().First(s => s.StyleName == StyleName);
        public string AnchorType { set => Set("text:anchor-type", value); }
        public string SvgWidth { set => Set("svg:width", value); }
        public string SvgHeight { set => Set("svg:height", value); }
        public int WidthInPixel => PixelSize.Width;
        public int HeightInPixel => PixelSize.Height;

        /// <summary>The picture's size in pixels, read when first asked for (never for SVG, sized by the caller).</summary>
        private SKImageInfo PixelSize
        {
            get
            {
                if (pixelSize == null)
                {
                    using var codec = SKCodec.Create(graphicFile);
                    pixelSize = codec.Info;
                }

                return pixelSize.Value;
            }
        }
    }
}
