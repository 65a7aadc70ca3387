using System.IO.Compression;
using System.Xml;
using AODL.Document.TextDocuments;
using QuaraNo.Common.aodl;

namespace QuaraNo.Common.Tests;

/// <summary>A renderer over the shipped template, as a calling program writes one.</summary>
public class TestRenderer() : OdtRendererBase(Path.Combine(AppContext.BaseDirectory, "template.odt"))
{

    /// <summary>A part of a saved .odt, and a namespace manager for XPath on it.</summary>
    public static (XmlDocument Xml, XmlNamespaceManager Ns) Part(FileInfo odt, string name = "content.xml")
    {
        using var zip = ZipFile.OpenRead(odt.FullName);
        var xml = new XmlDocument();
        xml.Load(zip.GetEntry(name)!.Open());
        return (xml, TextDocumentHelper.NameSpace(xml.NameTable));
    }
}
