/*
 * Tests custom metadata fields in meta.xml. Each test uses a TestRenderer subclass whose
 * RenderDocumentContent calls SetMetaField, then reads the fields back with GetMetaFields and by
 * querying meta.xml directly.
 */
using System.Xml;
using AODL.Document.TextDocuments;
using QuaraNo.Common.aodl;
using Xunit;

namespace QuaraNo.Common.Tests;

public class MetadataTests
{
    /// <summary>
    /// Sets three fields at once through the dictionary overload and one with a null value, so the
    /// test can check how each value type is stored.
    /// </summary>
    private class MetaReport : TestRenderer
    {
        public override void RenderDocumentContent(IOdtRendererContext context, TextDocument document)
        {
            SetMetaField(document, new Dictionary<string, object>
            {
                ["version"] = "2.0",
                ["Author"] = "Ann",
                ["Released"] = new DateTime(2026, 12, 18, 15, 30, 0),
            });
            SetMetaField(document, "Reviewer", null);
        }
    }

    [Fact]
    public void FieldsAreSetAddedAndReadBack()
    {
        var odt = new MetaReport().RenderDocument(new DefaultRendererContext());

        // The key passed as "version" comes back as "Version". The DateTime value reads back as a
        // date with the time dropped, and the null value reads back as an empty label.
        Assert.Equal(new[] { "Version=2.0", "Author=Ann", "Released=2026-12-18", "Reviewer=" },
            OdtRendererBase.GetMetaFields(odt).Select(f => $"{f.Id}={f.Label}"));
        var (meta, ns) = TestRenderer.Part(odt, "meta.xml");
        // Strings and the date get a meta value-type, while the null field gets no value-type
        // attribute at all.
        Assert.Equal(new[] { "string", "string", "date", null },
            meta.SelectNodes("//meta:user-defined", ns)!.Cast<XmlElement>().Select(e => e.GetAttributeNode("value-type", ns.LookupNamespace("meta")!)?.Value));
    }

    private class NoFieldsReport : TestRenderer
    {
        public override void RenderDocumentContent(IOdtRendererContext context, TextDocument document)
        {
            // Strips every user-defined field from the template first, so SetMetaField has to
            // create a new element rather than update an existing one.
            foreach (XmlNode field in document.DocumentMetadata.Meta.SelectNodes("//meta:user-defined", document.NamespaceManager)!)
            {
                field.ParentNode!.RemoveChild(field);
            }
            SetMetaField(document, "Author", "Ann");
        }
    }

    [Fact]
    public void FieldIsAddedToATemplateWithoutFields()
    {
        var odt = new NoFieldsReport().RenderDocument(new DefaultRendererContext());

        Assert.Equal(new[] { "Author=Ann" }, OdtRendererBase.GetMetaFields(odt).Select(f => $"{f.Id}={f.Label}"));
    }

    [Fact]
    public void MissingFileThrows()
    {
        // Both a null FileInfo and a path that does not exist are expected to throw
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => OdtRendererBase.GetMetaFields(null));
        Assert.Throws<FileNotFoundException>(() => OdtRendererBase.GetMetaFields(new FileInfo("no-such.odt")));
    }
}
