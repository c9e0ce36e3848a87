/*
 * Loads an assembly-binding XML section from a file and turns it into an object that holds its
 * dependent-assembly entries. FromXml loads the document, finds the first node the caller's XPath
 * selects, and passes it to XmlDeserializer if it is an element. A missing element or a parse
 * error is reported through CoreMessageSource and returns null instead of throwing.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Configuration
{
	[Serializable]
	[XmlRoot("assemblyBinding", Namespace = "urn:schemas-microsoft-com:asm.v1")]
	public sealed class AssemblyBindingExternalConfiguration
	{

		private readonly DependentAssemblyConfigurationCollection dependentAssemblies = new DependentAssemblyConfigurationCollection();


		[XmlElement( "dependentAssembly", Namespace = "urn:schemas-microsoft-com:asm.v1" )]
		public DependentAssemblyConfigurationCollection DependentAssemblies
		{
			get
			{
				return dependentAssemblies;
			}
		}



		public static AssemblyBindingExternalConfiguration FromXml( string file, string xpath )
		{
			XmlDocument document = new XmlDocument();
			// With no resolver, the document does not fetch external DTDs or entities while it is
			// parsed.
			document.XmlResolver = null;

			try
			{
				document.Load( file );

				XmlNamespaceManager namespaceManager = new XmlNamespaceManager( document.NameTable );
				namespaceManager.AddNamespace( "bind", "urn:schemas-microsoft-com:asm.v1" );

				XmlElement element = document.SelectSingleNode( xpath, namespaceManager ) as XmlElement;
				if (element == null)
				{
					CoreMessageSource.Instance.Write( MessageLocation.Explicit( file ), SeverityType.Error, "PS0097", xpath, file );
					return null;
				}
				else
				    return (AssemblyBindingExternalConfiguration)XmlDeserializer.Deserialize( element, XmlDeserializerType.AssemblyBindingExternalConfiguration );
			}
			catch (XmlException x)
			{
				// The parse error is reported at its line and column; exceptions other than
				// XmlException are not caught here.
				CoreMessageSource.Instance.Write( MessageLocation.Explicit( file, x.LineNumber, x.LinePosition ), SeverityType.Error, "PS0095", x.Message );
				return null;
			}
		}
	}
}
