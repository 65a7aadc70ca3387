/*
 * Tests that the renderer embeds PNG and SVG images into the .odt, sizes their frames, and handles
 * files that are missing or of an unknown type. Each test writes its image into the context's
 * BasePath and then references it by a relative name from the markdown. Render returns the saved
 * file along with its parsed content.xml, so that tests can check both the XML and the zip
 * entries.
 */
using System.IO.Compression;
using System.Xml;
using QuaraNo.Common.aodl;
using SkiaSharp;
using Xunit;

namespace QuaraNo.Common.Tests;

public class ImageTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty temporary
    /// directory as the base for relative image paths.
    /// </summary>
    private readonly DefaultRendererContext context = new() { BasePath = Directory.CreateTempSubdirectory().FullName };

    /// <summary>
    /// Renders the markdown against the shared context, then loads content.xml from the resulting
    /// file. It also returns the file itself so tests can open other zip entries.
    /// </summary>
    private (XmlDocument Xml, XmlNamespaceManager Ns, FileInfo Odt) Render(string markdown)
    {
        var odt = new TestRenderer().RenderMarkdown(context, markdown);
        var (xml, ns) = TestRenderer.Part(odt);
        return (xml, ns, odt);
    }

    [Fact]
    public void PngIsEmbeddedAndSizedByItsPixels()
    {
        using (var bitmap = new SKBitmap(40, 20))
        using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
        {
            File.WriteAllBytes(Path.Combine(context.BasePath, "wide.png"), png.ToArray());
        }

        var (xml, ns, odt) = Render("A ![pic](wide.png) here");

        var frame = (XmlElement)xml.SelectSingleNode("//text:p/draw:frame", ns)!;
        // The 40×20 pixel bitmap is expected to become a 10.00cm × 5.00cm frame, which keeps the
        // 2:1 aspect ratio.
        Assert.Equal(("10.00cm", "5.00cm"), (frame.GetAttribute("svg:width"), frame.GetAttribute("svg:height")));
        Assert.Equal("Pictures/wide.png", ((XmlElement)frame.SelectSingleNode("draw:image", ns)!).GetAttribute("xlink:href"));
        // Finds the automatic style named by the frame and reads its wrap setting.
        var wrap = xml.SelectSingleNode($"//style:style[@style:name='{frame.GetAttribute("draw:style-name")}']/style:graphic-properties/@style:wrap", ns);
        Assert.Equal("none", wrap!.Value);
        using var zip = ZipFile.OpenRead(odt.FullName);
        using var embedded = new MemoryStream();
        zip.GetEntry("Pictures/wide.png")!.Open().CopyTo(embedded);
        Assert.Equal(File.ReadAllBytes(Path.Combine(context.BasePath, "wide.png")), embedded.ToArray());
        var (manifest, manifestNs) = TestRenderer.Part(odt, "META-INF/manifest.xml");
        // Expects exactly one manifest entry for the picture, with the PNG media type.
        var entries = manifest.SelectNodes("//manifest:file-entry[@manifest:full-path='Pictures/wide.png']/@manifest:media-type", manifestNs)!;
        Assert.Equal(new[] { "image/png" }, entries.Cast<XmlAttribute>().Select(a => a.Value));
    }

    [Fact]
    public void SvgIsSizedByIdentifyAndFullWidthIsEighteenCentimetres()
    {
        File.WriteAllText(Path.Combine(context.BasePath, "pic.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"300\" height=\"100\"><rect width=\"300\" height=\"100\"/></svg>");

        var (xml, ns, _) = Render("![pic](pic.svg){width=100%}");

        var frame = (XmlElement)xml.SelectSingleNode("//text:p/draw:frame", ns)!;
        Assert.Equal(("18.00cm", "6.00cm"), (frame.GetAttribute("svg:width"), frame.GetAttribute("svg:height")));
    }

    [Fact]
    public void MissingFileIsWrittenOrThrown()
    {
        var missing = Path.Combine(context.BasePath, "gone.png");
        // By default a missing image does not throw. The whole document text becomes the marker
        // followed by the full path resolved under BasePath.
        Assert.Equal("MISSING FILE " + missing, Render("![pic](gone.png)").Xml.DocumentElement!.InnerText);

        // With MissingFiles set to 1, the same input throws instead, and the exception message
        // carries the full path.
        context.MissingFiles = 1;
        Assert.Equal("Missing file " + missing, Assert.Throws<Exception>(() => Render("![pic](gone.png)")).Message);
    }

    [Fact]
    public void UnknownFileTypeIsWritten()
    {
        File.WriteAllText(Path.Combine(context.BasePath, "notes.txt"), "text");

        // A .txt file exists but is not an image type, so a text marker is written in place of a
        // frame.
        Assert.Equal("UNKNOWN IMAGE FILETYPE", Render("![pic](notes.txt)").Xml.DocumentElement!.InnerText);
    }
}
