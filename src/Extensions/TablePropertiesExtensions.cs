/*
 * Extension methods that set formatting attributes directly in the XML of AODL table properties,
 * paragraph properties and table cells. Every setter uses the same steps. It looks the attribute
 * up with an XPath such as "@fo:margin-top" through the owning document's namespace manager. If
 * the attribute is missing, it creates and appends it. It then selects it again and writes the
 * value. Because the missing case is handled first, a repeated call overwrites the attribute
 * instead of adding a duplicate. Values are strings written verbatim, for example "0.5cm".
 */
using System.Xml;
using AODL.Document.Styles.Properties;
using AODL.Document.Styles;
using AODL.Document.Content;
using AODL.Document.Content.Tables;

namespace QuaraNo.Common.Aodl.Extensions
{
    public static class TablePropertiesExtensions
    {
        public static void SetMarginTop(this TableProperties tableProperties, string value)
        {
            XmlNode node = tableProperties.Node;
            // The "fo" prefix in the XPath must be known to the style document's namespace
            // manager, or SelectSingleNode throws.
            if (node.SelectSingleNode("@fo:margin-top", tableProperties.Style.Document.NamespaceManager) == null)
            {
                CreateAttribute(tableProperties, "margin-top", value, "fo");
            }
            // The second lookup is needed because CreateAttribute returns nothing. A new attribute
            // is therefore written twice with the same value.
            node.SelectSingleNode("@fo:margin-top", tableProperties.Style.Document.NamespaceManager).InnerText = value;
        }

        public static void SetMarginBottom(this TableProperties tableProperties, string value)
        {
            XmlNode node = tableProperties.Node;
            if (node.SelectSingleNode("@fo:margin-bottom", tableProperties.Style.Document.NamespaceManager) == null)
            {
                CreateAttribute(tableProperties, "margin-bottom", value, "fo");
            }
            node.SelectSingleNode("@fo:margin-bottom", tableProperties.Style.Document.NamespaceManager).InnerText = value;
        }

        /// <summary>
        /// Overload for table properties: the attribute is built by the document that owns the
        /// style, then appended to the properties node.
        /// </summary>
        private static void CreateAttribute(TableProperties tableProperties, string name, string text, string prefix)
        {
            var attr = tableProperties.Style.Document.CreateAttribute(name, prefix);
            attr.Value = text;
            tableProperties.Node.Attributes.Append(attr);
        }

        /// <summary>
        /// Overload for any content element, used by SetColumnSpan and SetAttributeValue. It builds
        /// the attribute from content.Document rather than from a style's document.
        /// </summary>
        private static void CreateAttribute(this IContent content, string name, string text, string prefix)
        {
            var attr = content.Document.CreateAttribute(name, prefix);
            attr.Value = text;
            content.Node.Attributes.Append(attr);
        }

        private static void CreateAttribute(this ParagraphProperties paragraphProperties, string name, string text, string prefix)
        {
            var attr = paragraphProperties.Style.Document.CreateAttribute(name, prefix);
            attr.Value = text;
            paragraphProperties.Node.Attributes.Append(attr);
        }

        /// <summary>
        /// Returns the same cell so calls can be chained. A span of 3 is stored as the text "3" in
        /// table:number-columns-spanned.
        /// </summary>
        public static Cell SetColumnSpan(this Cell cell, int span)
        {
            XmlNode node = cell.Node;
            if (node.SelectSingleNode("@table:number-columns-spanned", cell.Document.NamespaceManager) == null)
            {
                CreateAttribute(cell, "number-columns-spanned", span.ToString(), "table");
            }
            node.SelectSingleNode("@table:number-columns-spanned", cell.Document.NamespaceManager).InnerText = span.ToString();
            return cell;
        }

        private static string GetAttributeValue(this IContent content, string key)
        {
            XmlNode node = content.Node.SelectSingleNode(key, content.Document.NamespaceManager);
            if (node != null)
            {
                return node.InnerText;
            }

            return null;
        }

        private static void SetAttributeValue(this IContent content, string ns, string key, string value)
        {
            if (content.Node.SelectSingleNode("@" + ns + ":" + key, content.Document.NamespaceManager) == null)
            {
                CreateAttribute(content, key, value, ns);
            }
            content.Node.SelectSingleNode("@" + ns + ":" + key, content.Document.NamespaceManager).InnerText = value;
        }

        /// <summary>
        /// The paragraph margin setters below match the table ones, but use the ParagraphProperties
        /// overload of CreateAttribute.
        /// </summary>
        public static void SetMarginTop(this ParagraphProperties properties, string value)
        {
            XmlNode node = properties.Node;
            if (node.SelectSingleNode("@fo:margin-top", properties.Style.Document.NamespaceManager) == null)
            {
                CreateAttribute(properties, "margin-top", value, "fo");
            }
            node.SelectSingleNode("@fo:margin-top", properties.Style.Document.NamespaceManager).InnerText = value;
        }

        public static void SetMarginBottom(this ParagraphProperties properties, string value)
        {
            XmlNode node = properties.Node;
            if (node.SelectSingleNode("@fo:margin-bottom", properties.Style.Document.NamespaceManager) == null)
            {
                CreateAttribute(properties, "margin-bottom", value, "fo");
            }
            node.SelectSingleNode("@fo:margin-bottom", properties.Style.Document.NamespaceManager).InnerText = value;
        }

        public static void SetMarginLeft(this ParagraphProperties properties, string value)
        {
            XmlNode node = properties.Node;
            if (node.SelectSingleNode("@fo:margin-left", properties.Style.Document.NamespaceManager) == null)
            {
                CreateAttribute(properties, "margin-left", value, "fo");
            }
            node.SelectSingleNode("@fo:margin-left", properties.Style.Document.NamespaceManager).InnerText = value;
        }

        public static void SetMarginRight(this ParagraphProperties properties, string value)
        {
            XmlNode node = properties.Node;
            if (node.SelectSingleNode("@fo:margin-right", properties.Style.Document.NamespaceManager) == null)
            {
                CreateAttribute(properties, "margin-right", value, "fo");
            }
            node.SelectSingleNode("@fo:margin-right", properties.Style.Document.NamespaceManager).InnerText = value;
        }
    }
}
