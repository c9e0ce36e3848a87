/*
 * Represents an item read from its Name and Value attributes. Any other attributes are reached
 * through the underlying XML element held by ConfigurationElement.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class ItemConfiguration : ConfigurationElement
    {
        private string name;

        [XmlAttribute( "Name" )]
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
            }
        }

        [XmlAttribute( "Value" )]
        public string Value { get; set; }

        /// <summary>
        /// Lazily yields each attribute other than Name and Value as a local-name and value pair,
        /// so the element is read only when the result is enumerated.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetAttributes()
        {
            foreach ( XAttribute attribute in this.Xml.Attributes() )
            {
                // The test compares the full XName, so an attribute with local name Name but a
                // namespace is still returned.
                if ( attribute.Name != "Name" && attribute.Name != "Value" )
                {
                    yield return new KeyValuePair<string, string>( attribute.Name.LocalName, attribute.Value );
                }
            }
        }

        public string GetAttribute( string name )
        {
            // Returns null when the element has no attribute of that name.
            return this.Xml.Attribute( name )?.Value;
        }
    }
}
