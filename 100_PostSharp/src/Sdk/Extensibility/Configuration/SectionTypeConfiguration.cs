/*
 * Identifies a configuration section by its local name and namespace; the parameterless
 * constructor lets XML serialization create instances.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType(AnonymousType = true)]
    [Serializable]
    [Obsolete( "Configuration file sections are no longer validated." )]
    public class SectionTypeConfiguration : ConfigurationElement
    {
        public SectionTypeConfiguration()
        {
        }

        public SectionTypeConfiguration(string localName, string ns)
        {
            this.LocalName = localName;
            this.Namespace = ns;
        }

        /// <summary>
        /// With no XmlAttribute, these serialize as child elements named after the properties.
        /// </summary>
        public string LocalName { get; set; }

        public string Namespace { get; set; }
    }
}
