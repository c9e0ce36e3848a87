/*
 * A configuration element that holds one name and value, both serialized as XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public sealed class NameValuePair : ConfigurationElement
    {
        [XmlAttribute("Value")]
        public string Value { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }
    }
}
