/*
 * Stand-in for AODL's text document, written from this repo's callers and not from AODL's source.
 * Load reads an .odt (a zip of XML parts); SaveTo writes it back with the mimetype entry first and
 * stored, the changed content, styles, meta and manifest parts, the other entries as they were,
 * and the pictures that frames embed. All parts share one name table, so the one namespace
 * manager serves XPath on each of them.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text;
using System.Xml;
using AODL.Document.Content;
using AODL.Document.Styles;

namespace AODL.Document
{
    public interface IDocument
    {
        XmlNamespaceManager NamespaceManager { get; }
        DocumentMetadata DocumentMetadata { get; }
        XmlNode CreateNode(string name, string prefix);
        XmlAttribute CreateAttribute(string name, string prefix);
    }

    public class DocumentMetadata
    {
        public XmlDocument Meta { get; set; }
    }

    public class DocumentManifest
    {
        public XmlDocument Manifest { get; set; }
    }
}

namespace AODL.Document.Content
{
    public interface IContent
    {
        IDocument Document { get; set; }
        XmlNode Node { get; set; }
        string StyleName { get; set; }
        IStyle Style { get; set; }
    }

    /// <summary>Content whose node is appended to its owner element when added, and removed on Clear.</summary>
    public class ContentCollection(XmlNode owner) : Collection<IContent>
    {
        protected override void InsertItem(int index, IContent item)
        {
            owner.AppendChild(item.Node);
            base.InsertItem(index, item);
        }

        protected override void ClearItems()
        {
            foreach (var item in this) item.Node.ParentNode?.RemoveChild(item.Node);
            base.ClearItems();
        }
    }
}

namespace AODL.Document.TextDocuments
{
    public static class TextDocumentHelper
    {
        private const string Oasis = "urn:oasis:names:tc:opendocument:xmlns:";

        private static readonly Dictionary<string, string> Uris = new()
        {
            ["office"] = Oasis + "office:1.0", ["style"] = Oasis + "style:1.0", ["text"] = Oasis + "text:1.0",
            ["table"] = Oasis + "table:1.0", ["draw"] = Oasis + "drawing:1.0", ["fo"] = Oasis + "xsl-fo-compatible:1.0",
            ["svg"] = Oasis + "svg-compatible:1.0", ["meta"] = Oasis + "meta:1.0", ["manifest"] = Oasis + "manifest:1.0",
            ["xlink"] = "http://www.w3.org/1999/xlink", ["dc"] = "http://purl.org/dc/elements/1.1/",
            ["loext"] = "urn:org:documentfoundation:names:experimental:office:xmlns:loext:1.0",
        };

        public static XmlNamespaceManager NameSpace(XmlNameTable nameTable)
        {
            var manager = new XmlNamespaceManager(nameTable);
            foreach (var (prefix, uri) in Uris) manager.AddNamespace(prefix, uri);
            return manager;
        }

        /// <summary>Creates the element "prefix:name" in the given document.</summary>
        internal static XmlElement CreateElement(XmlDocument document, string qualifiedName)
        {
            var prefix = qualifiedName.Split(':')[0];
            return document.CreateElement(qualifiedName, Uris[prefix]);
        }

        /// <summary>Sets (adds or replaces) the attribute "prefix:name" on the node.</summary>
        internal static void SetAttribute(XmlNode node, string qualifiedName, string value)
        {
            var attribute = node.OwnerDocument.CreateAttribute(qualifiedName, Uris[qualifiedName.Split(':')[0]]);
            attribute.Value = value;
            node.Attributes.SetNamedItem(attribute);
        }
    }

    public class TextDocument : IDocument, IDisposable
    {
        private const string ContentPart = "content.xml", StylesPart = "styles.xml", MetaPart = "meta.xml", ManifestPart = "META-INF/manifest.xml";
        private readonly NameTable nameTable = new();
        private readonly Dictionary<string, byte[]> otherParts = new();
        private readonly List<string> partOrder = new();
        private XmlDocument stylesXml;

        /// <summary>Pictures that frames embed: the name under Pictures/ and the file it comes from.</summary>
        internal Dictionary<string, string> Pictures { get; } = new();

        internal XmlDocument ContentXml { get; private set; }
        public XmlNamespaceManager NamespaceManager { get; private set; }
        public DocumentMetadata DocumentMetadata { get; } = new();
        public DocumentManifest DocumentManifest { get; } = new();
        public ContentCollection Content { get; private set; }
        public StyleCollection Styles { get; private set; }
        public List<IStyle> CommonStyles { get; } = new();

        public void Load(string file)
        {
            NamespaceManager = TextDocumentHelper.NameSpace(nameTable);
            using (var zip = ZipFile.OpenRead(file))
            {
                foreach (var entry in zip.Entries)
                {
                    using var stream = entry.Open();
                    var data = new MemoryStream();
                    stream.CopyTo(data);
                    otherParts[entry.FullName] = data.ToArray();
                    partOrder.Add(entry.FullName);
                }
            }

            ContentXml = ReadPart(ContentPart);
            stylesXml = ReadPart(StylesPart);
            DocumentMetadata.Meta = ReadPart(MetaPart);
            DocumentManifest.Manifest = ReadPart(ManifestPart);
            Content = new ContentCollection(ContentXml.SelectSingleNode("//office:body/office:text", NamespaceManager));
            Styles = new StyleCollection(ContentXml.SelectSingleNode("//office:automatic-styles", NamespaceManager));
            foreach (XmlNode node in stylesXml.SelectNodes("//office:styles/style:style", NamespaceManager))
            {
                CommonStyles.Add(node.Attributes["style:family"]?.Value == "paragraph" ? new ParagraphStyle(this, node) : new StyleBase(this, node));
            }
        }

        private XmlDocument ReadPart(string name)
        {
            if (!otherParts.Remove(name, out var data)) return null;
            var xml = new XmlDocument(nameTable) { PreserveWhitespace = true };
            xml.Load(new MemoryStream(data));
            return xml;
        }

        public void SaveTo(string file)
        {
            var xmlParts = new Dictionary<string, XmlDocument>
            {
                [ContentPart] = ContentXml, [StylesPart] = stylesXml, [MetaPart] = DocumentMetadata.Meta, [ManifestPart] = DocumentManifest.Manifest,
            };
            using var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create);
            foreach (var name in partOrder.OrderBy(n => n != "mimetype").Concat(Pictures.Keys.Select(p => "Pictures/" + p)).Distinct())
            {
                using var stream = zip.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
                if (xmlParts.TryGetValue(name, out var xml) && xml != null)
                {
                    using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
                    xml.Save(writer);
                }
                else if (name.StartsWith("Pictures/") && Pictures.TryGetValue(name[9..], out var picture))
                {
                    stream.Write(File.ReadAllBytes(picture));
                }
                else
                {
                    stream.Write(otherParts[name]);
                }
            }
        }

        public XmlNode CreateNode(string name, string prefix) => TextDocumentHelper.CreateElement(ContentXml, $"{prefix}:{name}");

        public XmlAttribute CreateAttribute(string name, string prefix) =>
            ContentXml.CreateAttribute($"{prefix}:{name}", NamespaceManager.LookupNamespace(prefix));

        public void Dispose()
        {
        }
    }
}
