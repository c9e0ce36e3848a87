/*
 * Ordered list of Import entries; it adds no members beyond Collection and gives XML serialization
 * a concrete type.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = true )]
    [Serializable]
    public sealed class ImportAssemblyBindingsConfigurationCollection : Collection<ImportAssemblyBindingsConfiguration>
    {
    }
}
