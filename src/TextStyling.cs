/*
 * Inline text styles as bit flags; values combine with bitwise OR.
 */
namespace QuaraNo.Common.aodl
{
    [Flags]
    public enum TextStyling
    {
        None = 0x00,
        LineThough = 0x01,
        Bold = 0x02,
        Underline = 0x04,
        Italic = 0x08,
        Code = 0x10,
        Subscript = 0x20,
        Superscript = 0x40,
        Highlight = 0x80,
    }
}
