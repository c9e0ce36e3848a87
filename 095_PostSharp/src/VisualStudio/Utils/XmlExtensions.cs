/*
 * Reads an XML attribute's value, returning null rather than failing when the element lacks that
 * attribute.
 */
using System.Xml.Linq;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Utils
{
    internal static class XmlExtensions
    {
        public static string AttributeValue( [Required] this XElement element, [Required] string attributeName )
        {
            XAttribute attribute = element.Attribute(attributeName);
            if (attribute != null)
            {
                return attribute.Value;
            }

            return null;
        }
    }
}
