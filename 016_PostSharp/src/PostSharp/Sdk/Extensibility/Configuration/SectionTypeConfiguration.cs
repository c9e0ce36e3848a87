/*
 * Names an XML section type by its local name and namespace. The parameterless constructor serves
 * serialization, and the other constructor sets both values through the properties, which store
 * them without checks.
 */
using System;
using System.Xml.Serialization;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Configuration
{
	[Serializable]
	[XmlType(AnonymousType = true)]
	public class SectionTypeConfiguration : ConfigurationElement
	{
		private string localName;
		private string ns;

		public SectionTypeConfiguration()
		{
		}

		public SectionTypeConfiguration( string localName, string ns )
		{
			this.LocalName = localName;
			this.Namespace = ns;
		}


		public string LocalName
		{
			get { return this.localName; }
			set { this.localName = value; }
		}

		public string Namespace
		{
			get { return this.ns; }
			set { this.ns = value; }
		}

	}
}
