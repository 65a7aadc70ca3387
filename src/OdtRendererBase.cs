/*
 * Converts Markdown text, parsed with Markdig, into an OpenDocument text file built with AODL on
 * top of a template document, and supplies table, cell, paragraph and metadata helpers for
 * subclasses that build content by hand. Parsed blocks go through AthenaParseAstBlock to
 * RenderParagraph, and their inline items then pass through IterateInlineElements,
 * RenderInlineHtml and AthenaAddInline down to CreateContent, which builds a text style for each
 * styled run. The renderer context carries the shared ElementCount counter that every helper
 * increments to give new tables, columns, cells, styles, text runs and frames distinct names.
 * Custom metadata is written and read as meta:user-defined elements.
 */
using System.Text.RegularExpressions;
using AODL.Document;
using AODL.Document.Content;
using AODL.Document.Content.Draw;
using AODL.Document.Content.Tables;
using AODL.Document.Content.Text;
using AODL.Document.Content.Text.TextControl;
using AODL.Document.Styles;
using AODL.Document.Styles.Properties;
using AODL.Document.TextDocuments;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Markdig.Syntax.Inlines;
using Table = AODL.Document.Content.Tables.Table;
using QuaraNo.Common.Aodl;
using QuaraNo.Common.Aodl.Extensions;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.IO;
using QuaraNo.Common.IO.Cli;
using QuaraNo.Common.Mimetypes;

namespace QuaraNo.Common.aodl
{
    /// <summary>
    /// Subclasses either override RenderDocumentContent or call the protected helpers; most members
    /// are virtual, so any single step of the Markdown conversion can be replaced without copying
    /// the rest.
    /// </summary>
    public abstract class OdtRendererBase
    {
        /// <summary>
        /// Maps Markdown heading levels 1 to 5 to paragraph style display names that
        /// GetParagraphStyle looks up in the template; the field is readonly but the dictionary
        /// itself can still be edited, so a subclass can point a level at another template style.
        /// </summary>
        public readonly Dictionary<int, string> HeadingLevelStyles = new Dictionary<int, string>()
        {
            { 1, "Heading 1" },
            { 2, "Heading 2" },
            { 3, "Heading 3" },
            { 4, "Heading 4" },
            { 5, "Heading 5" },
        };

        /// <summary>
        /// Leaves TemplateDocument null, so it must be set before CreateDocument or any render
        /// call, which otherwise throws.
        /// </summary>
        public OdtRendererBase()
        {
        }

        public OdtRendererBase(string baseDocument)
        {
            // The path is only turned into a FileInfo here; whether the file exists is checked
            // later, in CreateDocument.
            TemplateDocument = baseDocument.FileInfo();
        }

        /// <summary>
        /// Captures the tag name right after '&lt;', e.g. '&lt;font color=...&gt;' gives 'font';
        /// because the group is \w*, '&lt;/u&gt;' still matches, with an empty group.
        /// </summary>
        public readonly Regex MatchTagRx = new Regex("^<(\\w*)");
        /// <summary>
        /// Takes '#' plus exactly six letters or digits from a color attribute, e.g.
        /// 'color=#aa3300' gives '#aa3300'.
        /// </summary>
        public readonly Regex MatchTagColor = new Regex("color=(#[0-9a-zA-Z]{6})");

        public virtual FileInfo TemplateDocument { get; set; }

        /// <summary>
        /// Loads a fresh copy of the template on each call, so every render starts from the
        /// template's styles and content; the caller owns the returned document and disposes it.
        /// </summary>
        public virtual TextDocument CreateDocument()
        {
            // Covers both an unset template and a path that does not exist.
            if (TemplateDocument?.Exists != true)
            {
                throw new Exception("Template file does not exist");
            }

            var odtDocument = new TextDocument();
            odtDocument.Load(TemplateDocument.FullName);
            return odtDocument;
        }


        public virtual FileInfo RenderDocument(IOdtRendererContext rendererContext)
        {
            // A new temporary .odt path is taken on each call; the document is saved there and the
            // FileInfo is handed to the caller.
            var filename = new FileInfo(PathHelpers.GetTempFileName("odt"));
            using (var odtDocument = CreateDocument())
            {
                RenderDocumentContent(rendererContext, odtDocument);

                odtDocument.SaveTo(filename.FullName);
            }

            // Refresh reloads the FileInfo's cached state, so Exists and Length describe the saved
            // file rather than the state when the object was created.
            filename.Refresh();
            return filename;
        }

        /// <summary>
        /// The default body writes a placeholder sentence followed by a line break into one
        /// default-styled paragraph; subclasses replace it with their own content.
        /// </summary>
        public virtual void RenderDocumentContent(IOdtRendererContext rendererContext, TextDocument document)
        {
            var paragraph = CreateParagraph(rendererContext, document);
            AddText(rendererContext,  paragraph, "Please override the renderDocumentContext", TextStyling.None);
            paragraph.TextContent.Add(new LineBreak(document));
            document.Content.Add(paragraph);
        }


        /// <summary>
        /// Creates TextProperties tied to the source's Style; CreateContent then sets its
        /// formatting flags on the result.
        /// </summary>
        protected virtual TextProperties CloneTextProperties(TextProperties source)
        {
            return new TextProperties(source.Style);
        }

        /// <summary>
        /// Each table gets a unique TBL_n name from the shared counter plus the context's default
        /// table style; the style is cast to TableStyle to set 0.21cm top and bottom margins and
        /// full width.
        /// </summary>
        protected virtual Table NewTable(IOdtRendererContext rendererContext, TextDocument document)
        {
            var styleName = rendererContext.DefaultTableStyle;
            var table = new Table(document, $"TBL_{rendererContext.ElementCount++}", styleName);
            var props = (table.Style as TableStyle).TableProperties;
            props.SetMarginTop("0.21cm");
            props.SetMarginBottom("0.21cm");
            props.Width = "100%";
            return table;
        }

        /// <summary>
        /// Adds one column per entry in width, each with an absolute width in cm and a relative
        /// width with a '*' suffix; widthRelative needs at least as many entries as width or the
        /// indexer throws. Names carry both index and counter, e.g. COL_0_12.
        /// </summary>
        protected virtual void AddColumns(IOdtRendererContext rendererContext, Table table, float[] width, int[] widthRelative)
        {
            for (var i = 0; i < width.Length; i++)
            {
                var column = new Column(table, $"COL_{i}_{rendererContext.ElementCount++}");
                var style = column.Style as ColumnStyle;
                var columnProperties = style.ColumnProperties;
                columnProperties.Width = $"{width[i]}cm";
                columnProperties.RelativeWidth = $"{widthRelative[i]}*";
                table.ColumnCollection.Add(column);
            }
        }

        /// <summary>
        /// Scales each width to its share of 65536, truncating: widths 2 and 6 sum to 8 and give
        /// 16384 and 49152. Because of the truncation the results can add up to slightly less than
        /// 65536.
        /// </summary>
        protected virtual int[] CalculateRelativeWidth(float[] columns)
        {
            var total = columns.Sum();
            return columns.Select(c => (int)((c / total) * 65536)).ToArray();
        }

        /// <summary>
        /// Shortest overload, using the context's default paragraph style name; the overloads below
        /// pass through style lookup, paragraph creation and text insertion to the Paragraph-based
        /// overload that builds the cell.
        /// </summary>
        protected virtual Cell CreateCellWithText(IOdtRendererContext context, TextDocument document, string text,
            BorderStyle? border)
        {
            return CreateCellWithText(context, document, context.ParagraphDefaultText, text, border);
        }

        protected virtual Cell CreateCellWithText(IOdtRendererContext context, TextDocument document, string styleName, string text,
            BorderStyle? border)

        {
            // Throws from GetParagraphStyle when the name is not among the template's paragraph
            // styles.
            var paragraphStyle = GetParagraphStyle(context, document, styleName);
            return CreateCellWithText(context, document, paragraphStyle, text, border);
        }


        protected virtual Cell CreateCellWithText(IOdtRendererContext context, TextDocument document, ParagraphStyle paragraphStyle, string text,
            BorderStyle? border, int colSpan)
        {
            return CreateCellWithText(context, document, paragraphStyle, text, border, null, colSpan);
        }

        protected virtual Cell CreateCellWithText(IOdtRendererContext context, TextDocument document, ParagraphStyle paragraphStyle, string text,
            BorderStyle? border, TextStyling? styling, int colSpan)
        {
            var cell = CreateCellWithText(context, document, paragraphStyle, text, border, styling);
            // The column span is applied after the cell is fully built, so the other overloads
            // need no span handling.
            cell.SetColumnSpan(colSpan);

            return cell;
        }

        protected virtual Cell CreateCellWithText(IOdtRendererContext context, TextDocument document, ParagraphStyle paragraphStyle, string text,
            BorderStyle? border)
        {
            return CreateCellWithText(context, document, paragraphStyle, text, border, null);
        }


        protected virtual Cell CreateCellWithText(IOdtRendererContext context, TextDocument document, ParagraphStyle paragraphStyle, string text,
            BorderStyle? border, TextStyling? styling)
        {
            // Text goes through AddText, so '\n' in text becomes line breaks inside the cell's
            // single paragraph.
            var p = CreateParagraph(context, document, paragraphStyle);
            AddText(context, p, text, styling);
            return CreateCellWithText(context, document, p, border);
        }

        protected virtual Cell CreateCellWithText(IOdtRendererContext rendererContext, TextDocument document, Paragraph paragraph,
            BorderStyle? border)
        {
            // Every cell gets its own CS_n style, so the padding and border set here belong to
            // this cell alone.
            var cellStyleName = $"CS_{rendererContext.ElementCount++}";
            var cell = new Cell(document, cellStyleName);
            cell.CellStyle.CellProperties.Padding = "0.1cm";
            // Single gives a 0.5pt solid black top border and Double a 0.75pt double black one;
            // null or any other value sets no border.
            if (border != null)
            {
                switch (border)
                {
                    case BorderStyle.Single:
                        cell.CellStyle.CellProperties.BorderTop = "0.5pt solid #000000";
                        break;
                    case BorderStyle.Double:
                        cell.CellStyle.CellProperties.BorderTop = "0.75pt double #000000";
                        break;
                }
            }
            
            cell.Content.Add(paragraph);
            return cell;
        }

        protected virtual IStyle FindStyle(TextDocument odtDocument, string styleName)
        {
            if (odtDocument == null) return null;
            // Searches common styles of any kind by their style:display-name attribute, ignoring
            // case; returns null for a null document or when nothing matches, leaving the caller
            // to decide whether that is an error.
            return odtDocument.CommonStyles.FirstOrDefault(s => string.Equals(s.Node.Attributes["style:display-name"]?.Value, styleName, StringComparison.InvariantCultureIgnoreCase));
        }

        public virtual ParagraphStyle GetParagraphStyle(IOdtRendererContext rendererContext, TextDocument odtDocument, string styleName)
        {
            // A null styleName means the context's ParagraphDefaultText; the StyleDisplayName
            // property is preferred over the XML attribute and compared ignoring case. Unlike
            // FindStyle, a miss throws, so callers never receive a null style.
            return odtDocument.CommonStyles.Where(s => s is ParagraphStyle)
                .Cast<ParagraphStyle>()
                .FirstOrDefault(s => string.Equals(s.StyleDisplayName ?? s.Node?.Attributes["style:display-name"]?.Value, styleName  ?? rendererContext.ParagraphDefaultText, StringComparison.InvariantCultureIgnoreCase))
                ?? throw new Exception($"Paragraph style {styleName} not found");
        }

        protected virtual ParagraphStyle NewParagraphStyle(IOdtRendererContext context, TextDocument odtDocument, string originalStyleName)
        {
            // Fails fast with the missing name instead of returning null, since the clone below
            // needs the original's node.
            var origStyle = FindStyle(odtDocument, originalStyleName) ?? throw new Exception("Style '" + originalStyleName + "'not found");

            // Deep-clones the template style's XML so that edits to the copy leave the original
            // unchanged, then gives the copy a unique ST_n name and adds it to the document's
            // Styles.
            var style = new ParagraphStyle(odtDocument, origStyle.Node.CloneNode(true));
            style.StyleName = $"ST_{context.ElementCount++}";
            odtDocument.Styles.Add(style);
            return style;
        }

        public virtual Paragraph CreateParagraph(IOdtRendererContext rendererContext, TextDocument odtDocument)
        {
            // Passing null makes GetParagraphStyle fall back to the default text style.
            var paragraphStyle = GetParagraphStyle(rendererContext, odtDocument, null);
            return CreateParagraph(rendererContext, odtDocument, paragraphStyle);
        }

        public virtual Paragraph CreateParagraph(IOdtRendererContext rendererContext, TextDocument odtDocument, string styleName)
        {
            var paragraphStyle = GetParagraphStyle(rendererContext, odtDocument, styleName);
            return CreateParagraph(rendererContext, odtDocument, paragraphStyle);
        }

        public virtual Paragraph CreateParagraph(IOdtRendererContext rendererContext, TextDocument odtDocument, ParagraphStyle paragraphStyle)
        {
            return new Paragraph(odtDocument)
            {
                Style = paragraphStyle
            };
        }
        /// <summary>
        /// Creates a paragraph with no style set, unlike the other overloads, which always look a
        /// style up.
        /// </summary>
        public virtual Paragraph CreateParagraph(TextDocument odtDocument)
        {
            return new Paragraph(odtDocument);
        }


        /// <summary>
        /// Appends count empty, unstyled paragraphs straight to the document body; zero or a
        /// negative count adds nothing.
        /// </summary>
        protected virtual void AddSpacingParagraphs(TextDocument odtDocument, int count)
        {
            for (var i = 0; i < count; i++)
            {
                odtDocument.Content.Add(CreateParagraph(odtDocument));
            }
        }

        /// <summary>
        /// Empties all three collections a paragraph holds, since content is added to more than one
        /// of them: AddText uses TextContent while RenderParagraph and AthenaAddImage also use
        /// Content.
        /// </summary>
        protected virtual void ClearParagraph(Paragraph paragraph)
        {
            paragraph.TextContent.Clear();
            paragraph.MixedContent.Clear();
            paragraph.Content.Clear();
        }

        public virtual void AddTab(Paragraph paragraph)
        {
            paragraph.TextContent.Add(new TabStop(paragraph.Document));
        }
        public virtual void AddText(IOdtRendererContext renderContext, Paragraph paragraph, string text, TextStyling? styling)
        {
            AddText(renderContext, paragraph, text, styling, null);
        }

        public virtual IText CreateContent(TextDocument odtDocument, IOdtRendererContext renderContext, string text, TextStyling? styling)
        {
            return CreateContent(odtDocument, renderContext, text, styling, null);
        }

        public virtual void AddText(IOdtRendererContext renderContext, Paragraph paragraph, string text, TextStyling? styling, string color)
        {
            // Splits on '\n' only, so any '\r' stays in the line text; 'a\nb' becomes text 'a', a
            // LineBreak, then text 'b'. A break goes before every line except the first, and an
            // empty string still adds one empty text item.
            var lineCount = 0;
            foreach (var line in text.Split(new string[] { "\n" }, StringSplitOptions.None))
            {
                if (lineCount++ > 0)
                {
                    paragraph.TextContent.Add(new LineBreak(paragraph.Document));
                }

                paragraph.TextContent.Add(CreateContent(paragraph.Document as TextDocument, renderContext, line, styling, color));
            }
        }

        public virtual IText CreateContent(TextDocument odtDocument, IOdtRendererContext renderContext, string text, TextStyling? styling, string color)
        {
            // The context may supply a base style, and since styling is passed by reference it may
            // also change the flags tested below.
            var style = renderContext?.TextStyle(odtDocument, ref styling);
            // A new TextStyle is built only when a formatting flag other than None or a color
            // applies; otherwise the context's style, if any, is used unchanged.
            if ((styling != null && styling != TextStyling.None) || !string.IsNullOrEmpty(color))
            {
                // With a base style from the context, the new style is named after it with a
                // counter suffix and starts from CloneTextProperties of its properties; otherwise
                // it gets a plain stN name.
                var newStyle = style == null
                    ? new TextStyle(odtDocument, $"st{renderContext.ElementCount++}")
                    : new TextStyle(odtDocument, $"{style.StyleName}_{renderContext.ElementCount++}") { TextProperties = CloneTextProperties(style.TextProperties) };

                if (styling != null && styling.Value.HasFlag(TextStyling.LineThough))
                {
                    newStyle.TextProperties.TextLineThrough = "solid";
                }
                
                if (styling != null && styling.Value.HasFlag(TextStyling.Bold)) newStyle.TextProperties.Bold = "bold";
                if (styling != null && styling.Value.HasFlag(TextStyling.Underline)) newStyle.TextProperties.Underline = "solid";
                if (styling != null && styling.Value.HasFlag(TextStyling.Italic)) newStyle.TextProperties.Italic = "italic";
                if (styling != null && styling.Value.HasFlag(TextStyling.Highlight)) newStyle.TextProperties.BackgroundColor = "#ffff00";
                // Code is checked after Highlight, so a run carrying both flags ends up with the
                // grey code background.
                if (styling != null && styling.Value.HasFlag(TextStyling.Code)) newStyle.TextProperties.BackgroundColor = "#f0f0f0";
                // Superscript takes precedence: Subscript applies only when Superscript is not
                // set.
                if (styling != null && styling.Value.HasFlag(TextStyling.Superscript)) newStyle.TextProperties.Position = "super";
                else if (styling != null && styling.Value.HasFlag(TextStyling.Subscript)) newStyle.TextProperties.Position = "sub";
                
                if (!string.IsNullOrEmpty(color))
                {
                    newStyle.TextProperties.FontColor = color;
                }

                // Registers the new style with the document before the text run that refers to it
                // is created.
                odtDocument.Styles.Add(newStyle);

                style = newStyle;
            }

            // Styled runs become FormatedText with a unique FTn name; with no style at all a plain
            // SimpleText is returned.
            if (style != null)
            {
                return new FormatedText(odtDocument, $"FT{renderContext.ElementCount++}", text)
                {
                    Style = style
                };
            }

            return new SimpleText(odtDocument, text);
        }

        protected virtual IContent RenderParagraph(int depth, TextDocument odtDocument, IOdtRendererContext rendererContext, LeafBlock markdownParagraph, Func<TextDocument, object, Paragraph> onCreateNewParagraph)
        {
            var defaultStyle = rendererContext.ParagraphDefaultText;
            // Convenience path that renders with the context's default paragraph style.
            return RenderParagraph(depth, odtDocument, rendererContext, markdownParagraph, defaultStyle, onCreateNewParagraph);
        }

        protected virtual string GetTag(string htmlTag)
        {
            // Returns the lower-cased tag name, e.g. '<U>' gives 'u', or null when the text does
            // not start with '<'.
            var match = MatchTagRx.Match(htmlTag);
            if(match == null || !match.Success) return null;
            return match.Groups[1].Value.ToLower();
        }

        protected virtual IContent RenderParagraph(int depth, TextDocument odtDocument, IOdtRendererContext rendererContext, LeafBlock markdownParagraph, string style, Func<TextDocument, object, Paragraph> onCreateNewParagraph)
        {
            // The callback can supply the target paragraph and receives the Markdown block as its
            // object argument; when it is absent or returns null, a paragraph with the given style
            // is created.
            var odtParagraph = onCreateNewParagraph?.Invoke(odtDocument, markdownParagraph) ?? CreateParagraph(rendererContext, odtDocument, style);

            // Paragraph and heading blocks carry parsed inlines; code blocks have no Inline and
            // fall through to the raw Lines branch below.
            if (markdownParagraph.Inline != null)
            {
                // The inline items are copied into a list that the iteration takes from the front,
                // and nested HTML handling works on that same list.
                var segments = markdownParagraph.Inline.ToList();
                IterateInlineElements(
                    depth, 
                    odtDocument,
                    rendererContext, 
                    odtParagraph, 
                    segments, 
                    null, 
                    null, 
                    null);
            }
            else if (markdownParagraph.Line >= 0 && markdownParagraph.Lines.Count > 0)
            {
                // Blank lines are only counted and are written as breaks once a later non-blank
                // line follows, so blank lines before the first or after the last text line
                // produce nothing. Lines 'a', '', '', 'b' give 'a' with its break, two breaks for
                // the gap, then 'b' with its break.
                var writtenLines = 0;
                var emptyLines = 0;
                foreach (StringLine line in markdownParagraph.Lines)
                {
                    var lineContent = line.ToString();

                    if (String.IsNullOrEmpty(lineContent.Trim()))
                    {
                        emptyLines++;
                        continue;
                    }

                    if (writtenLines > 0)
                    {
                        // The post-decrement leaves emptyLines at -1 after this loop; it is set
                        // back to 0 a few lines below.
                        while(emptyLines-- > 0)
                        {
                            odtParagraph.Content.Add(new LineBreak(odtDocument));
                        }
                    }

                    AddText(rendererContext, odtParagraph, lineContent, TextStyling.None);
                    odtParagraph.TextContent.Add(new LineBreak(odtDocument));
                    emptyLines = 0;
                    writtenLines++;
                }
            }

            return odtParagraph;
        }


        protected virtual void IterateInlineElements(
            int depth,
            TextDocument odtDocument,
            IOdtRendererContext renderContext,
            Paragraph odtParagraph,
            List<Inline> inlineItems,
            Stack<string> htmlStack,
            TextStyling? styling,
            string color)
        {
            // Runs until PopFirstOrDefault returns null. A closing HTML tag ends the loop when a
            // tag is open on the stack, returning to the RenderInlineHtml call that opened it;
            // styling and color are parameters, so that caller's values apply again afterwards.
            // For '<u>a</u> b', 'a' is underlined and ' b' is not.
            while (true)
            {
                var child = inlineItems.PopFirstOrDefault();
                if(child == null) break;
                if (child is HtmlInline htmlInline)
                {
                    // With a null or empty stack a closing tag does not end any scope; it goes to
                    // RenderInlineHtml, which ignores it.
                    if (htmlInline.Tag.StartsWith("</") && htmlStack?.Count > 0)
                    {
                        htmlStack.Pop();
                        break;
                    }

                    RenderInlineHtml(
                        depth, 
                        odtDocument, 
                        renderContext, 
                        odtParagraph,
                        inlineItems,
                        htmlInline, 
                        htmlStack,
                        styling,
                        color
                    );
                    continue;
                }

                // Every non-HTML item is rendered with the styling and color in effect at the
                // current tag depth.
                AthenaAddInline(
                    depth,
                    odtDocument,
                    renderContext,
                    odtParagraph,
                    child,
                    styling,
                    color
                );
            }
        }

        /// <summary>
        /// Renders parses HTML inline tags for some support parsing direct in-page HTML code. No real guarantee of validity
        /// </summary>
        /// <param name="odtParagraph"></param>
        /// <param name="segments"></param>
        /// <param name="htmlInline"></param>
        /// <param name="styling"></param>
        /// <param name="color"></param>
        protected virtual void RenderInlineHtml(
            int depth,
            TextDocument odtDocument,
            IOdtRendererContext renderContext, 
            Paragraph odtParagraph, 
            List<Inline> segments, 
            HtmlInline htmlInline, 
            Stack<string> htmlStack,
            TextStyling? styling,
            string color)
        {
            // Self-closing tags such as '<br/>' are dropped without output.
            if (htmlInline.Tag.EndsWith("/>"))
            {
                return;
            }
            
            // Closing tags that arrive here from IterateInlineElements had no open tag on the
            // stack, so they are ignored.
            if (htmlInline.Tag.StartsWith("</"))
            {
                return;
            }

            var tag = GetTag(htmlInline.Tag);
        

            if(tag == null) return;
            // 'u' adds underline, 'a' sets a fixed blue color and 'font' takes its color attribute
            // when one is present; 'say' and any unknown tag still open a scope but change
            // nothing.
            switch (tag.ToLowerInvariant())
            {
                case "u":
                    styling = (styling ?? TextStyling.None) | TextStyling.Underline;
                    break;
                case "a":
                    color = "#187cc5";
                    break;
                case "font":
                    var matchColor = MatchTagColor.Match(htmlInline.Tag);
                    if(matchColor != null && matchColor.Success) color = matchColor.Groups[1].Value;
                    break;
                case "say":
                    break;
            }

            // The stack is created on the first opening tag and shared by all nested calls;
            // pushing before recursing lets the matching closing tag pop it and end the nested
            // loop.
            htmlStack ??= new Stack<string>();
            htmlStack.Push(tag);
            // The recursion works on the same segments list, so once it returns the caller carries
            // on with the items after the closing tag.
            IterateInlineElements(depth+1, odtDocument, renderContext, odtParagraph, segments, htmlStack, styling, color);
        }

        protected virtual void AthenaAddInline(
            int depth,
            TextDocument odtDocument,
            IOdtRendererContext renderContext,
            Paragraph odtParagraph,
            Inline child,
            TextStyling? styling,
            string color)
        {
            switch (child)
            {
                case CodeInline codeInline:
                    // Inline code gets only the Code flag, not the surrounding styling, though the
                    // current color is kept.
                    AddText(renderContext, odtParagraph, codeInline.Content, TextStyling.Code, color);
                    break;
                case LineBreakInline:
                    // Markdig reports both soft and hard line breaks as LineBreakInline; unless
                    // the context asks to honor them, each becomes a single space.
                    if (renderContext?.HonorLineBreaks == true)
                    {
                        odtParagraph.TextContent.Add(new LineBreak(odtDocument));
                        break;
                    }
                    odtParagraph.TextContent.Add(new WhiteSpace(odtDocument,1));
                    break;
                case EmphasisInline emphasisInline:
                        // Delimiter character and count choose one extra flag: '**' bold, '*'
                        // italic, '__' underline, '~~' strike-through, '~' subscript, '=='
                        // highlight, '^' superscript. Other delimiters, such as a single '_', add
                        // nothing, so the children keep the outer styling.
                        var newStyling = styling ?? TextStyling.None;
                        if (emphasisInline.DelimiterChar == '~' && emphasisInline.DelimiterCount == 2)
                        {
                            newStyling |= TextStyling.LineThough;
                        }
                        else if (emphasisInline.DelimiterChar == '=' && emphasisInline.DelimiterCount == 2)
                        {
                            newStyling |= TextStyling.Highlight;
                        }
                        else if (emphasisInline.DelimiterChar == '*' && emphasisInline.DelimiterCount == 2)
                        {
                            newStyling |= TextStyling.Bold;
                        }
                        else if (emphasisInline.DelimiterChar == '*' && emphasisInline.DelimiterCount == 1)
                        {
                            newStyling |= TextStyling.Italic;
                        }
                        else if (emphasisInline.DelimiterChar == '_' && emphasisInline.DelimiterCount == 2)
                        {
                            newStyling |= TextStyling.Underline;
                        }
                        else if (emphasisInline.DelimiterChar == '~' && emphasisInline.DelimiterCount == 1)
                        {
                            newStyling |= TextStyling.Subscript;
                        }
                        else if (emphasisInline.DelimiterChar == '^' && emphasisInline.DelimiterCount == 1)
                        {
                            newStyling |= TextStyling.Superscript;
                        }
                        

                        foreach (Inline emphasisChild in emphasisInline)
                        {
                            // Children are rendered recursively with the combined flags, so a
                            // '*both*' run inside '**...**' ends up Bold and Italic.
                            AthenaAddInline(depth+1, odtDocument, renderContext, odtParagraph, emphasisChild, (styling ?? TextStyling.None) | newStyling, color);
                        }
                        break;
                case LiteralInline literalInline:
                    // Plain text takes the flags gathered from enclosing emphasis and HTML tags.
                    AddText(renderContext, odtParagraph, literalInline.ToString(), styling ?? TextStyling.None, color);
                    break;
                case LinkInline linkInline:
                    // Images become frames; other links write only their URL as plain text,
                    // without the label's content or styling.
                    if(linkInline.IsImage)
                    { 
                        AthenaAddImage(odtDocument, renderContext, odtParagraph, linkInline);
                    }
                    else
                    {
                        odtParagraph.TextContent.Add(new SimpleText(odtDocument, linkInline.Url ?? ""));
                    }
                    break;
                case HtmlInline htmlInline:
                    // HTML met inside emphasis lands here instead of in RenderInlineHtml; it is
                    // handed to the context's OnHtmlInline callback, if set, and otherwise
                    // produces no output.
                    renderContext?.OnHtmlInline?.Invoke(new AthenaInlineContext()
                    {
                        Depth = depth,
                        odtDocument = odtDocument,
                        renderContext = renderContext,
                        odtParagraph = odtParagraph,
                        child = child,
                        styling = styling,
                        color = color,
                    });
                    break;

                default:
                    // Any other inline type adds nothing to the document and is only reported on
                    // the console.
                    Console.Write($"Unhandled element: {child}");
                    break;
            }
        }

        /// <summary>
        /// Caches whether the 'magick' command was found, for this renderer instance; it stays null
        /// until the first SVG image triggers the check.
        /// </summary>
        protected bool? MagickCmdAvailable {
            get;
            set;
        }

        /// <summary>
        /// Prepares a value for use inside double quotes on a command line: backslashes before a
        /// quote are doubled and the quote is escaped, so 'a\"b' becomes 'a\\\"b', and trailing
        /// backslashes are doubled so they cannot escape the closing quote the caller adds.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            var escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        protected virtual void AthenaAddImage(TextDocument odtDocument, IOdtRendererContext renderContext, Paragraph odtParagraph, LinkInline link)
        {
            FileInfo imgFile = null;
            double? aspect = null;
            // Any URL starting with 'http', https included, throws; paths starting with '/' are
            // used as absolute, and everything else is resolved against the context's BasePath.
            if (link.Url.StartsWith("http"))
            {
                throw new NotImplementedException("Not implemented fetching online image");
            }
            else if (link.Url.StartsWith("/"))
            {
                imgFile = link.Url.FileInfo();
            }
            else
            {
                imgFile = PathHelpers.FileInfo(renderContext.BasePath, link.Url);
            }

            // A missing file either throws, when the context's MissingFiles value is above zero,
            // or leaves a visible marker text in the paragraph.
            if (!imgFile.Exists)
            {
                if (renderContext.MissingFiles > 0)
                {
                    throw new Exception("Missing file " + imgFile.FullName);
                }

                odtParagraph.Content.Add(new SimpleText(odtDocument, "MISSING FILE " + imgFile.FullName));
                return;
            }


            // The MIME type drives both the SVG branch and the media-type written to the manifest;
            // when it cannot be detected, a marker text is written instead of a frame.
            var mime = new MimetypeDetectionHelper(MimetypeSettingsHelper.Create()).FindMimetype(imgFile);
            if (mime == null)
            {
                odtParagraph.Content.Add(new SimpleText(odtDocument, "UNKNOWN IMAGE FILETYPE"));
                return;
            }

            if (mime.eMimeType == eMimeType.SVG)
            {
                // The lookup runs once per instance; later SVGs reuse the cached answer.
                MagickCmdAvailable ??= Process.Execute("which", "magick");

                // Uses 'magick identify' when that command exists and the standalone 'identify'
                // otherwise, asking for 'width;height' and keeping the first output line, e.g.
                // '800;600'.
                var identifyOutput = MagickCmdAvailable == true ? Process.ExecuteGetFirstLine("magick", "identify -format \"%[fx:w];%[fx:h]\n\" \"" + EscapeArgument(imgFile.FullName) + "\"", timeout: 10000): Process.ExecuteGetFirstLine("identify", "-format \"%[fx:w];%[fx:h]\n\" \"" + EscapeArgument(imgFile.FullName) + "\"", timeout: 10000);
                
                if (String.IsNullOrEmpty(identifyOutput))
                {
                    odtParagraph.Content.Add(new SimpleText(odtDocument, "UNKNOWN IMAGE FILETYPE"));
                    return;
                }

                // For '800;600' the groups give 800 and 600, so aspect is about 1.333; if either
                // value fails to convert, aspect stays null for the fallback below.
                var sizeMatch = new Regex(@"([0-9]+);([0-9]+)").Match(identifyOutput);
                if (!sizeMatch.Success)
                {
                    odtParagraph.Content.Add(new SimpleText(odtDocument, "UNKNOWN IMAGE FILETYPE"));
                    return;
                }

                float? imageWidth = QuaraNo.Common.Convert.ConvertValue.To<float?>(sizeMatch.Groups[1].Value);
                float? imageHeight = QuaraNo.Common.Convert.ConvertValue.To<float?>(sizeMatch.Groups[2].Value);
                aspect = (imageWidth == null || imageHeight == null) ? null : imageWidth / imageHeight;
            }

            // Each image gets its own FS_n frame style, set to no wrap with a 0.21cm bottom margin
            // and registered before the frame that names it.
            var style = new FrameStyle(odtDocument, $"FS_{renderContext.ElementCount++}");
            var frameGraphicProperties = style.GraphicProperties ??= new GraphicProperties(style);
            frameGraphicProperties.Wrap = "none";
            frameGraphicProperties.MarginBottom = "0.21cm";

            odtDocument.Styles.Add(style);
            // The frame is anchored to the paragraph and given a unique graphic_n name.
            var graphic = new Frame(odtDocument, style.StyleName, $"graphic_{renderContext.ElementCount++}", imgFile.FullName)
            {
                AnchorType = "paragraph"
            };
            
            // Width is 18cm only when a width attribute of exactly '100%' is present; every other
            // case, other width values included, uses 10cm.
            var width = 18f;
            var fullWidth = false;
            var properties = link.TryGetAttributes();
            if (properties != null && properties.Properties.Count > 0)
            {
                foreach (var keyPair in properties.Properties)
                {
                    if (keyPair.Key.ToLowerInvariant() == "width")
                    {
                        switch (keyPair.Value)
                        {
                            case "100%":
                                fullWidth = true;
                                break;
                        }
                    }
                }
            }
            
            // Non-SVG images, and SVGs whose size could not be converted, take the aspect from the
            // frame's pixel size.
            aspect ??= (float)graphic.WidthInPixel / graphic.HeightInPixel;
            width = fullWidth ? width : 10f;

            // Height follows the aspect: 10cm wide at aspect 1.333 gives '10.00cm' by '7.50cm',
            // formatted with the invariant culture so the decimal separator is always a dot.
            var height = width / aspect;
            graphic.SvgWidth = $"{width.ToString("0.00", CultureInfo.InvariantCulture)}cm";
            graphic.SvgHeight = $"{height.Value.ToString("0.00", CultureInfo.InvariantCulture)}cm";
            graphic.FrameStyle.GraphicProperties.Wrap = "none";
            // Adds a manifest file-entry for Pictures/ plus the graphic name, with the image's
            // MIME type, so the packaged picture is listed in the ODF manifest; this is skipped
            // when the first manifest:manifest node is missing or not an element.
            var manifest = odtDocument.DocumentManifest.Manifest;
            var manifestNodeList = manifest.GetElementsByTagName("manifest:manifest");
            if (manifestNodeList[0] is XmlElement manifestElement)
            {
                var fileEntryElement = manifest.CreateNode("file-entry", "manifest");
                var fullPathAttribute = manifest.CreateAttributeWithPrefix("full-path", "manifest");
                fullPathAttribute.Value = $"Pictures/{graphic.RealGraphicName}";
                fileEntryElement.Attributes.Append(fullPathAttribute);

                var mediaTypeAttribute = manifest.CreateAttributeWithPrefix("media-type", "manifest");
                mediaTypeAttribute.Value = mime.Mimetype;
                fileEntryElement.Attributes.Append(mediaTypeAttribute);
                

                manifestElement.AppendChild(fileEntryElement);
            }
            odtParagraph.Content.Add(graphic);
        }

        public virtual IContent AthenaParseAstBlock(int depth, TextDocument odtDocument, IOdtRendererContext rendererContext, Block block, Func<TextDocument, object, Paragraph> onCreateNewParagraph)
        {
            IContent res = null;
            
             // Case order matters: HeadingBlock, CodeBlock and ParagraphBlock are all LeafBlocks,
             // so they have to be matched before the default case catches every LeafBlock.
             switch (block)
             {
                 case HeadingBlock headingBlock:
                     // Heading levels go through HeadingLevelStyles to a template style name.
                     res = RenderParagraph(depth+1, odtDocument, rendererContext, headingBlock, HeadingLevelStyles.GetValue(headingBlock.Level), onCreateNewParagraph);
                     break;
                 case CodeBlock codeBlock:
                     // Fenced and indented code blocks both derive from CodeBlock and use the
                     // context's code block paragraph style.
                     res = RenderParagraph(depth+1, odtDocument, rendererContext, codeBlock, rendererContext.ParagraphCodeBlock, onCreateNewParagraph);
                     break;
                 case ParagraphBlock paragraphBlock:
                     res = RenderParagraph(depth+1, odtDocument, rendererContext, paragraphBlock, onCreateNewParagraph);
                     break;
                case ListItemBlock listItemBlock:
                {
                    // Each child block of the item is rendered recursively into one ListItem, so a
                    // paragraph and a nested list inside an item stay together.
                    var listItem = new ListItem(odtDocument);
                    foreach (Block subChild in listItemBlock)
                    {
                        listItem.Content.Add(AthenaParseAstBlock(depth+1, odtDocument, rendererContext, subChild, onCreateNewParagraph));
                    }
                    res = listItem;
                    break;
                }
                case ListBlock listBlock:
                {
                    // Ordered lists use the numbered style and all others bullets, with the
                    // context's default paragraph style for their text; items are added in source
                    // order.
                    var odtList = new List(odtDocument, string.Empty, listBlock.IsOrdered ? ListStyles.Number : ListStyles.Bullet, rendererContext.ParagraphDefaultText);
                    
                    foreach (Block subChild in listBlock)
                    {
                        odtList.Content.Add(AthenaParseAstBlock(depth+1, odtDocument, rendererContext, subChild, onCreateNewParagraph));
                    }

                    res = odtList;
                    break;
                }
                // Markdig tables are not converted; they appear as an 'UNHANDLED BLOCK' paragraph
                // naming the type.
                case Markdig.Extensions.Tables.Table:
                    res = MissingBlockParagraph(odtDocument, rendererContext, block);
                    break;

                case LinkReferenceDefinitionGroup:
                    // This is inline link - ignore it.
                    break;
                default:
                    // Any other leaf block, such as a thematic break, takes the plain paragraph
                    // path; other containers, such as block quotes, become an 'UNHANDLED BLOCK'
                    // paragraph.
                    if (block is LeafBlock leafBlock)
                    {
                        res = RenderParagraph(depth+1, odtDocument, rendererContext, leafBlock, onCreateNewParagraph);
                    }
                    else
                    {
                        res = MissingBlockParagraph(odtDocument, rendererContext, block);
                    }
                    break;
            }

             // res stays null for link reference definitions; at the top level
             // AthenaParseASTNodesRecursive drops null results.
             return res;
        }

        protected virtual Paragraph MissingBlockParagraph(TextDocument odtDocument, IOdtRendererContext renderContext, object block)
        {
            // Writes the block's runtime type name into a default-styled paragraph, so unsupported
            // Markdown stays visible in the output.
            var paragraph = CreateParagraph(renderContext, odtDocument);
            paragraph.Content.Add(new SimpleText(odtDocument, $"UNHANDLED BLOCK {block.GetType()}"));
            return paragraph;
        }

        public virtual FileInfo RenderMarkdown(IOdtRendererContext rendererContext, string markdownText)
        {
            // Same temporary-file flow as RenderDocument, but the body comes from parsing
            // markdownText; null or empty Markdown yields no elements, so the saved file holds
            // only the template's content.
            var filename = new FileInfo(PathHelpers.GetTempFileName("odt"));
            using (var odtDocument = CreateDocument())
            {
                var renderContent = ParseMarkdownToElements(odtDocument, rendererContext, markdownText, null, null, null);
                if (renderContent != null)
                {
                    foreach (var content in renderContent)
                    {
                        odtDocument.Content.Add(content);
                    }
                }
                odtDocument.SaveTo(filename.FullName);
            }

            filename.Refresh();
            return filename;
        }

        public virtual string RenderMarkdownToString(string markdownText)
        {
            using (var odtDocument = CreateDocument())
            {
                // Renders with a DefaultRendererContext and joins each element's ToString result
                // through Combine; nothing is saved, the document is disposed after the string is
                // built, and empty Markdown gives an empty string.
                var renderContent = ParseMarkdownToElements(odtDocument, new DefaultRendererContext(), markdownText, null, null, null);
                return renderContent?.Select(c => c.ToString()).Combine() ?? string.Empty;
            }
        }

        protected virtual List<IContent> ParseMarkdownToElements(
            TextDocument odtDocument,
            IOdtRendererContext renderContext,
            string markdownText,
            object context,
            TextStyling? textStyling,
            Func<TextDocument, object, Paragraph> onCreateNewParagraph)
        {
            return ParseMarkdownToElements(odtDocument,
                renderContext,
                markdownText,
                context,
                textStyling,
                onCreateNewParagraph,
                null
            );
        }

        protected virtual List<IContent> ParseMarkdownToElements(
            TextDocument odtDocument,
            IOdtRendererContext renderContext,
            string markdownText,
            object context,
            TextStyling? textStyling,
            Func<TextDocument, object, Paragraph> onCreateNewParagraph,
            List<Type> excludeParsers)
        {
            // Null or empty Markdown returns null rather than an empty list, which callers check
            // for.
            if (string.IsNullOrEmpty(markdownText)) return null;
            // UseAdvancedExtensions turns on, among others, the emphasis extras that produce the
            // '~', '^' and '==' delimiters handled in AthenaAddInline, plus pipe tables and the
            // generic attributes read for image widths.
            var pipelineBuilder = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions();
            if (!excludeParsers.IsEmpty())
            {
                foreach(var parserType in excludeParsers)
                {
                    // Block parsers are removed by exact runtime type, so a subclass of a listed
                    // type stays active; removal has to happen before Build, which creates the
                    // pipeline from the builder's parser list.
                    var ignoreBlockParsers = pipelineBuilder.BlockParsers.Where(bp => bp.GetType() == parserType).ToList();
                    if(ignoreBlockParsers != null) 
                    {
                        foreach(var ignoreParser in ignoreBlockParsers)
                        {
                            pipelineBuilder.BlockParsers.Remove(ignoreParser);
                        }

                    }
                }
            } 

            var pipeline = pipelineBuilder.Build();
            var astTree = Markdig.Parsers.MarkdownParser.Parse(markdownText, pipeline);

            return AthenaParseASTNodesRecursive(odtDocument, renderContext, astTree, onCreateNewParagraph);
        }

        protected virtual List<IContent> AthenaParseASTNodesRecursive(
            TextDocument odtDocument,
            IOdtRendererContext renderContext,
            MarkdownDocument markdownDocument,
            Func<TextDocument, object, Paragraph> onCreateNewParagraph
        )
        {
            // Each top-level block starts at depth 0; blocks that yield null, such as link
            // reference definitions, are dropped and document order is kept.
            return markdownDocument.Select(b => AthenaParseAstBlock(0, odtDocument, renderContext, b, onCreateNewParagraph)).Where(c => c != null)
                .ToList();
        }
        
        public virtual void SetMetaField(TextDocument odtDocument, Dictionary<string, object> metadata)
        {
            // Each entry goes through the single-field overload in dictionary order; keys that
            // differ only in case end up on the same field, so the last one wins.
            foreach (var entry in metadata)
            {
                SetMetaField(odtDocument, entry.Key, entry.Value);
            }            
        }
        
        public virtual void SetMetaField(TextDocument odtDocument, string field, object value)
        {
            var userDefinedNodes = odtDocument.DocumentMetadata.Meta.SelectNodes("//meta:user-defined", odtDocument.NamespaceManager);
            XmlElement fieldElement = null;
            foreach (XmlElement userDefinedElement in userDefinedNodes)
            {
                // Field names are compared ignoring case, so setting 'Title' updates an existing
                // 'title' field.
                if (!String.Equals(userDefinedElement.Attributes["meta:name"]?.InnerText, field,
                        StringComparison.OrdinalIgnoreCase)) continue;
                fieldElement = userDefinedElement;
                break;
            }
            // A new field is inserted right after the last existing user-defined field, keeping
            // those fields together, or appended to office:meta when there are none.
            if(fieldElement == null)
            {
                var lastNode = userDefinedNodes.Count > 0 ? userDefinedNodes[^1] : null;
                fieldElement = new QuaraNo.Common.Aodl.Aodl.MetaFieldText(odtDocument, field).Node as XmlElement;
                if (lastNode != null) lastNode.ParentNode.InsertAfter(fieldElement, lastNode);
                else odtDocument.DocumentMetadata.Meta.SelectSingleNode("//office:meta", odtDocument.NamespaceManager).AppendChild(fieldElement);
            }

            // A null value clears the text and leaves any existing value-type attribute as it was.
            if (value == null)
            {
                fieldElement.InnerText = "";
                return;
            }

            // Only DateTime and String values are written; a DateTime is stored as a date without
            // time in yyyy-MM-dd form, and other type codes leave the element's text unchanged.
            switch (Type.GetTypeCode(value.GetType().NormalizeFieldType()))
            {
                case TypeCode.DateTime:
                    // The attribute is created in the element's own namespace, the same one its
                    // meta:name uses.
                    fieldElement.SetAttribute("value-type", fieldElement.NamespaceURI, "date");
                fieldElement.InnerText = $"{value:yyyy-MM-dd}";
                    break;
                case TypeCode.String:
                {
                    fieldElement.SetAttribute("value-type", fieldElement.NamespaceURI, "string");
                    fieldElement.InnerText = value as string;
                    break;
                }
            }
        }

        public static List<KeyValueModel<string>> GetMetaFields(FileInfo odtFile)
        {
            // A null or missing file throws FileNotFoundException before anything is loaded.
            if (odtFile == null || !odtFile.Exists)
            {
                throw new FileNotFoundException();
            }

            // The file is loaded into a separate document that is disposed before returning, so
            // the file itself is never modified.
            using (var odt = new TextDocument())
            {
                odt.Load(odtFile.FullName);
                var res = new List<KeyValueModel<string>>();
                // A document without a meta section yields an empty list rather than an error.
                var userDefinedNodes = odt.DocumentMetadata.Meta?.SelectNodes("//meta:user-defined", odt.NamespaceManager);
                if (userDefinedNodes == null)
                {
                    return res;
                }
                // Each user-defined field gives Id from meta:name and Label from its text, in
                // document order.
                foreach (XmlElement userDefinedElement in userDefinedNodes)
                {
                    res.Add(new KeyValueModel<string>()
                    {
                        Id = userDefinedElement.Attributes["meta:name"].InnerText,
                        Label = userDefinedElement.InnerText
                    });
                }

                return res;
            }
        }

    }
}
