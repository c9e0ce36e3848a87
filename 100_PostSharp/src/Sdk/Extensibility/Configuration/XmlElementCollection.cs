/*
 * Collection of raw XmlElement nodes with no added behaviour.
 */
using System.Collections.ObjectModel;
using System.Xml;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    public sealed class XmlElementCollection : Collection<XmlElement>
    {
        public XmlElementCollection()
        {
        }
    }
}
