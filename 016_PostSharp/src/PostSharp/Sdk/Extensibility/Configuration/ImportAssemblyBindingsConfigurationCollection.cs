/*
 * A typed list of Import entries filled by XML serialization. It adds nothing to Collection beyond
 * the element type.
 */
using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;

namespace PostSharp.Sdk.Extensibility.Configuration
{
	[Serializable]
	[XmlType( AnonymousType = true )]
	public sealed class ImportAssemblyBindingsConfigurationCollection : Collection<ImportAssemblyBindingsConfiguration>
	{
	}
}
