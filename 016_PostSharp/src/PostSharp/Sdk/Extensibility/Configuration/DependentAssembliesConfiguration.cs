/*
 * Groups a list of Import entries and a list of dependentAssembly entries read from XML. Each list
 * is created empty when the object is built, so it is not null unless a setter assigns null.
 */
using System;
using System.Xml.Serialization;
using System.Reflection.Emit;
using System.Xml;
using System.Xml.XPath;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.Extensibility.Configuration
{
	[Serializable]
	[XmlType( AnonymousType = true )]
	public sealed class DependentAssembliesConfiguration
	{

		[XmlElement( "Import" )]
		public ImportAssemblyBindingsConfigurationCollection ImportAssemblyBindings
		{
			get { return this.importAssemblyBinding; }
			set { this.importAssemblyBinding = value; }
		}
		
		
		/// <summary>
		/// This field is read and written only through GetXmlNamespace and SetXmlNamespace. XML
		/// serialization skips it because it has no public property.
		/// </summary>
		private string fileName;

		[XmlElement("dependentAssembly", Namespace = "urn:schemas-microsoft-com:asm.v1")]
		public DependentAssemblyConfigurationCollection DependentAssemblies
		{
			get { return this.dependentAssembly; }
			set { this.dependentAssembly = value; }
		}
		
		
		internal string GetXmlNamespace()
		{
			return this.fileName;
		}

		internal void SetXmlNamespace( string value )
		{
			this.fileName = value;
		}

		private DependentAssemblyConfigurationCollection dependentAssembly = new DependentAssemblyConfigurationCollection();
		private ImportAssemblyBindingsConfigurationCollection importAssemblyBinding = new ImportAssemblyBindingsConfigurationCollection();

	}
}
