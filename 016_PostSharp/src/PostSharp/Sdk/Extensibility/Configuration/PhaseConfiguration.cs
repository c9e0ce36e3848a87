/*
 * Describes a named phase with an integer ordinal. The ordinal is read from and written to the XML
 * attributes Name and Ordinal, and a companion list type holds several phases.
 */
#pragma warning disable 1591

using System;
using System.Xml.Serialization;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public sealed class PhaseConfiguration : ConfigurationElement, INamed, IPositioned
	{
        private int ordinal;

        private string name;


        /// <summary>
        /// XmlSerializer requires this parameterless constructor; it then fills Name and Ordinal
        /// through their setters.
        /// </summary>
        public PhaseConfiguration() { }


        public PhaseConfiguration( string name, int ordinal)
        {
            this.Name = name;
            this.Ordinal = ordinal;
        }
        


        /// <summary>
        /// No range or uniqueness check is made, so any integer, including a duplicate, is stored
        /// as given.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("Ordinal")]
        public int Ordinal
        {
            get
            {
                return this.ordinal;
            }
            set
            {
                this.ordinal = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute("Name")]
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
    }

    /// <summary>
    /// Adds no members to MarshalByRefList; it only gives the phase list a concrete type that
    /// carries the serialization attributes.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class PhaseConfigurationCollection : MarshalByRefList<PhaseConfiguration>
    {
    }

}
