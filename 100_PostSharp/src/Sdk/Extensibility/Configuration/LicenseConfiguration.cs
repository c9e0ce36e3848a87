/*
 * A license entry whose only serialized data is an attribute named Value, after the property.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = true )]
    [Serializable]
    public sealed class LicenseConfiguration : ConfigurationElement
    {
        [XmlAttribute]
        public string Value { get; set; }
    }
}
