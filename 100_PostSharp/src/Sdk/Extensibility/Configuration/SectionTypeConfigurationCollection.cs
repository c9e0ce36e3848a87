/*
 * Ordered list of section types, kept for serialization with the same anonymous XML type as its
 * items.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType(AnonymousType = true)]
    [Serializable]
    [Obsolete( "Configuration file sections are no longer validated." )]
    public sealed class SectionTypeConfigurationCollection : Collection<SectionTypeConfiguration>
    {
    }
}
