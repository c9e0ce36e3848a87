/*
 * Configuration element for one platform, with a name, an implementation string and an optional
 * Parameters list of name/value pairs. The parameterless constructor is there for XML
 * deserialization; the other constructor sets the name and implementation.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public sealed class PlatformConfiguration : ConfigurationElement
    {
        public PlatformConfiguration()
        {
        }

        public PlatformConfiguration( string name, string implementation )
        {
            this.Name = name;
            this.Implementation = implementation;
        }

        [XmlAttribute("Implementation")]
        public string Implementation { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter")]
        public NameValuePairCollection Parameters { get; set; }
    }
}
