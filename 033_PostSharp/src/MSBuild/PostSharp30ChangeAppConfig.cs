/*
 * MSBuild task that makes sure an application configuration file carries an assembly binding
 * redirect to the given Version. Execute loads ConfigFile, or starts a new document with a
 * configuration root. It then uses GetOrCreate to reach runtime and its assemblyBinding child in
 * the asm.v1 namespace. If a matching dependentAssembly already exists, it stops without saving;
 * otherwise it appends the redirect fragment and rewrites the file with indentation.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    public sealed class PostSharp30ChangeAppConfig : Task
    {
        [Required]
        public string ConfigFile { get; set; }

        [Required]
        public string Version { get; set; }


        public override bool Execute()
        {
            NameTable nameTable = new NameTable();

            XmlDocument document = new XmlDocument( nameTable );
            // Stops the loader from fetching external DTDs or entities referenced by the file.
            document.XmlResolver = null;
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager( nameTable );
            // XPath ignores default namespaces, so the query below needs this prefix to match the
            // asm.v1 elements.
            namespaceManager.AddNamespace( "b", "urn:schemas-microsoft-com:asm.v1" );

            if ( File.Exists( this.ConfigFile ) )
            {
                this.Log.LogMessage( MessageImportance.Low, "Loading file '{0}'.", this.ConfigFile );
                document.Load( this.ConfigFile );
            }
            else
            {
                document.AppendChild( document.CreateElement( "configuration" ) );
            }

            XmlElement configurationElement = document.DocumentElement;

            XmlElement runtimeElement = this.GetOrCreate( configurationElement, "runtime" );
            XmlElement assemblyBindingElement = this.GetOrCreate( runtimeElement, "assemblyBinding", "urn:schemas-microsoft-com:asm.v1" );
                
            // Only the first assemblyBinding returned by GetOrCreate is searched, and the name and
            // token must match exactly; an existing entry is left as it is, whatever its redirect
            // range.
            XmlElement existingBindingPolicyElement = (XmlElement) assemblyBindingElement.SelectSingleNode( "b:dependentAssembly/b:assemblyIdentity[@name='PostSharp' and @publicKeyToken='b13fd38b8f9c99d7']", namespaceManager );

            if ( existingBindingPolicyElement != null )
            {
                this.Log.LogMessage( MessageImportance.Normal, "Binding policy for PostSharp already found. Don't touch it." );
                return true;
            }

            XmlDocumentFragment bindingPolicyFragment = document.CreateDocumentFragment();
            bindingPolicyFragment.InnerXml = string.Format(
                          "<!-- BEGIN: Added by PostSharp -->\r\n" +
                          "      <dependentAssembly xmlns=\"urn:schemas-microsoft-com:asm.v1\">\r\n" +
                          "        <assemblyIdentity name=\"PostSharp\"  publicKeyToken=\"b13fd38b8f9c99d7\" culture=\"neutral\" />\r\n" +
                          "        <bindingRedirect oldVersion=\"3.0.0.0-{0}\" newVersion=\"{0}\"/>\r\n" +
                          "      </dependentAssembly>\r\n" +
                          "      <!-- END: Added by PostSharp -->\r\n" +
                          "    ", this.Version );

            assemblyBindingElement.AppendChild( bindingPolicyFragment );

            this.Log.LogMessage( MessageImportance.Normal, "Binding policy added to '{0}'.", this.ConfigFile );

            string configFile = ConfigFile;
            using ( XmlWriter xmlWriter = XmlWriter.Create( configFile, new XmlWriterSettings() { Indent = true } ) )
            {
                document.Save( xmlWriter );
            }

            return true;
        }

        /// <summary>
        /// Returns the first direct child whose local name and namespace match, treating a null ns
        /// as no namespace; otherwise it appends a new unprefixed element at the end of parent.
        /// </summary>
        private XmlElement GetOrCreate( XmlNode parent, string elementName, string ns = null )
        {
            ns = (ns ?? "");

            foreach ( XmlNode child in parent.ChildNodes )
            {
                XmlElement childElement = child as XmlElement;

                if ( childElement != null && childElement.LocalName == elementName && childElement.NamespaceURI == ns )
                {
                    return childElement;
                }
            }

            // A document node has no OwnerDocument, so it is used directly when it is itself the
            // parent.
            XmlDocument document = (parent as XmlDocument) ?? parent.OwnerDocument;
            XmlElement element = document.CreateElement( null, elementName, ns );
            parent.AppendChild( element );
            this.Log.LogMessage( MessageImportance.Low, "Creating element '{0}' in parent '{1}'.", elementName, parent.Name );
            return element;
        }
    }
}
