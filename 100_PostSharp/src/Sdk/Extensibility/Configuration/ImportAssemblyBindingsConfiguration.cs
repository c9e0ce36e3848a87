/*
 * Holds the File and Select attribute values of one Import element as unparsed strings; nothing
 * here validates them.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = true )]
    [Serializable]
    public sealed class ImportAssemblyBindingsConfiguration
    {
        [XmlAttribute( "File" )]
        public string File { get; set; }

        [XmlAttribute( "Select" )]
        public string Select { get; set; }
    }
}
