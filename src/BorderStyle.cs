/*
 * Border choices: none, single line, or double line.
 */
namespace QuaraNo.Common.aodl;

public enum BorderStyle
{
    None,
    Single,
    Double
}
