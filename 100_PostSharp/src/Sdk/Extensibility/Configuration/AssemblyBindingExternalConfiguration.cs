/*
 * Loads an XML file with DTD processing prohibited and picks one element by a caller-given XPath,
 * in which the prefix "bind" maps to the assembly-binding namespace. It then deserializes that
 * element into this assembly-binding configuration, whose only content is a collection of
 * dependent-assembly entries. Failures are reported as warnings and return null instead of
 * throwing. A missing element gives PS0097, and malformed XML gives PS0095 with its line and
 * position.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using System.Xml;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlRoot( "assemblyBinding", Namespace = "urn:schemas-microsoft-com:asm.v1" )]
    public sealed class AssemblyBindingExternalConfiguration
    {
        /// <summary>
        /// Created once and exposed get-only; XmlSerializer fills a get-only collection property by
        /// adding items to this existing instance.
        /// </summary>
        private readonly DependentAssemblyConfigurationCollection dependentAssemblies =
            new DependentAssemblyConfigurationCollection();

        [XmlElement( "dependentAssembly", Namespace = "urn:schemas-microsoft-com:asm.v1" )]
        public DependentAssemblyConfigurationCollection DependentAssemblies
        {
            get { return this.dependentAssemblies; }
        }

        public static AssemblyBindingExternalConfiguration FromXml( string file, string xpath )
        {
            XmlDocument document = new XmlDocument();

            try
            {
                CoreTrace.ProjectLoader?.WriteLine( "Processing file {0}.", file );

                // Load file without resolving external files.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit };
                // With DtdProcessing.Prohibit, any DTD in the file makes the reader throw an
                // XmlException, which the handler below turns into PS0095.
                using ( XmlReader reader = XmlReader.Create( file, settings ) )
                {
                    document.Load( reader );
                }

                XmlNamespaceManager namespaceManager = new XmlNamespaceManager( document.NameTable );
                // A caller's XPath must use this prefix to reach elements in this namespace, for
                // example //bind:assemblyBinding; an unprefixed name matches only elements with no
                // namespace.
                namespaceManager.AddNamespace( "bind", "urn:schemas-microsoft-com:asm.v1" );

                // The as cast yields null both when nothing is selected and when the selected node
                // is not an element, such as an attribute, so both cases take the PS0097 path.
                XmlElement element = document.SelectSingleNode( xpath, namespaceManager ) as XmlElement;
                if ( element == null )
                {
                    CoreMessageSource.Instance.Write(
                        MessageLocation.Explicit( file ),
                        SeverityType.Warning,
                        "PS0097", xpath, file );

                    return null;
                }

                // Only XmlException is caught here, so any other exception raised while
                // deserializing reaches the caller.
                return (AssemblyBindingExternalConfiguration)ConfigurationHelper.DeserializeFragment(
                    element,
                    ConfigurationDocumentKind.ExternalAssemblyBinding );
            }
            catch ( XmlException exception )
            {
                // The location carries the exception's line and position, so the warning points
                // into the file.
                CoreMessageSource.Instance.Write(
                    MessageLocation.Explicit( file, exception.LineNumber, exception.LinePosition ),
                    SeverityType.Warning,
                    "PS0095", exception.Message );

                return null;
            }
        }
    }
}
