using QuaraNo.Common.aodl;
using Xunit;

namespace QuaraNo.Common.Tests;

public class RenderMarkdownTests
{
    [Fact]
    public void HeadingAndParagraphBecomeStyledParagraphs()
    {
        var odt = new TestRenderer().RenderMarkdown(new DefaultRendererContext(), "# Title\n\nSome text.");

        var (xml, ns) = TestRenderer.Part(odt);
        var paragraphs = xml.SelectNodes("//office:text/text:p", ns)!;
        Assert.Equal(2, paragraphs.Count);
        Assert.Equal(("Heading_20_1", "Title"), (paragraphs[0]!.Attributes!["text:style-name"]!.Value, paragraphs[0]!.InnerText));
        Assert.Equal(("Text_20_body", "Some text."), (paragraphs[1]!.Attributes!["text:style-name"]!.Value, paragraphs[1]!.InnerText));
    }
}
