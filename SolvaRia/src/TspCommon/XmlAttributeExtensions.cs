/*
 * Reads an attribute as a bool. It accepts "true" or "false" in any letter case and returns
 * defaultValue when the attribute is missing or unparsable.
 */
using System.Xml;
namespace SolvaRia.TspCommon;

public static class XmlAttributeExtensions
{
    public static bool GetBoolAttribute(this XmlNode node, string attributeName, bool defaultValue = false)
    {
        return Boolean.TryParse(node.Attributes?[attributeName]?.Value, out var result) ? result : defaultValue;
    }
}
