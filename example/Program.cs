// Renders the Markdown file given on the command line into an .odt from the template, and prints its path.
using QuaraNo.Common.aodl;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example <file.md>");
    return 1;
}

var renderer = new MarkdownRenderer(Path.Combine(AppContext.BaseDirectory, "template.odt"));
var context = new DefaultRendererContext { BasePath = Path.GetDirectoryName(Path.GetFullPath(args[0])) };
Console.WriteLine(renderer.RenderMarkdown(context, File.ReadAllText(args[0])).FullName);
return 0;

internal class MarkdownRenderer(string template) : OdtRendererBase(template);
