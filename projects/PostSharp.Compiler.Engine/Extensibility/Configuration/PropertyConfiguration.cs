/*
 * Maps one Property element of a configuration document to a name and a raw value, and reports a
 * PSH004 error at the element's location when the name is missing or empty.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// A property of a configuration (<c>&lt;Property Name="…" Value="…"/&gt;</c>); its value may hold <c>{$Name}</c>
    /// expressions.
    /// </summary>
    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class PropertyConfiguration : ConfigurationElement
    {
        public PropertyConfiguration()
        {
        }

        /// <summary>
        /// Used by configurations built in code, such as the engine's PlugInDirectory property; the
        /// parameterless constructor serves XmlSerializer.
        /// </summary>
        public PropertyConfiguration( string name, string value )
        {
            this.Name = name;
            this.Value = value;
        }

        [XmlAttribute( "Name" )]
        public string Name { get; set; }

        [XmlAttribute( "Value" )]
        public string Value { get; set; }

        public override bool Validate()
        {
            if ( string.IsNullOrEmpty( this.Name ) )
            {
                ConfigurationMessageSource.Instance.Write( this.Location, PostSharp.Extensibility.SeverityType.Error, "PSH004", this.Root?.FileName );
                return false;
            }

            return true;
        }
    }
}
