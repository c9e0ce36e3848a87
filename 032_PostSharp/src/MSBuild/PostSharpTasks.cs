/*
 * Holds two MSBuild tasks. PostSharp30ChangeAppConfig adds a binding redirect for the PostSharp
 * assembly to an application configuration file. It creates the file and the
 * configuration/runtime/assemblyBinding path when missing, and leaves the file alone if a matching
 * dependentAssembly entry already exists. PostSharp30GetDirectory outputs the parent of the folder
 * that contains the task assembly.
 */
using System.IO;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

using PostSharp.Sdk.Collections;
using System;
using PostSharp.Compiler.Special.FilesInUseDetection;


using System.Reflection;
using PostSharp.Sdk.Utilities;
using System.Xml;
using System.Xml.XPath;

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
            // The document and namespace manager share one name table, so the prefix b registered
            // for the assembly binding namespace resolves against the same atomized names in XPath
            // queries.
            var nameTable = new NameTable();
            var configDocument = new XmlDocument(nameTable);
            var xmlNamespaceManager = new XmlNamespaceManager(nameTable);

            xmlNamespaceManager.AddNamespace("b", "urn:schemas-microsoft-com:asm.v1");

            if ( File.Exists( this.ConfigFile ) )
            {
                this.Log.LogMessage( MessageImportance.Low, "Loading file '{0}'.", this.ConfigFile );
                configDocument.Load( this.ConfigFile );
            }
            else
            {
                // With no file, an empty configuration root is built in memory and written out at
                // the end.
                configDocument.AppendChild( configDocument.CreateElement( "configuration" ) );
            }


            var documentElement = configDocument.DocumentElement;
            var runtimeNode = this.GetOrCreate( documentElement, "runtime" );
            var assemblyBindingNode = this.GetOrCreate( runtimeNode, "assemblyBinding", "urn:schemas-microsoft-com:asm.v1" );
            // Only an identity with this exact name and public key token counts; a redirect for
            // any other identity does not stop the insertion.
            var postSharpBinding = assemblyBindingNode.SelectSingleNode( "b:dependentAssembly/b:assemblyIdentity[@name='PostSharp' and @publicKeyToken='b13fd38b8f9c99d7']", xmlNamespaceManager );
            if ( postSharpBinding != null )
            {
                // Returning here skips the save, so an existing file is not rewritten.
                this.Log.LogMessage( MessageImportance.Normal, "Binding policy for PostSharp already found. Don't touch it." );
                return true;
            }



            var fragmentXml = string.Format( @"<!-- BEGIN: Added by PostSharp -->
      <dependentAssembly xmlns=""urn:schemas-microsoft-com:asm.v1"">
        <assemblyIdentity name=""PostSharp""  publicKeyToken=""b13fd38b8f9c99d7"" culture=""neutral"" />
        <bindingRedirect oldVersion=""3.0.0.0-{0}"" newVersion=""{0}""/>
      </dependentAssembly>
      <!-- END: Added by PostSharp -->
    ", this.Version );

            var fragment = configDocument.CreateDocumentFragment();
            fragment.InnerXml = fragmentXml;
            assemblyBindingNode.AppendChild( fragment );
            this.Log.LogMessage( MessageImportance.Normal, "Binding policy added to '{0}'.", this.ConfigFile );
            
            // FileMode.Create truncates the file and the whole document is rewritten indented, so
            // the original formatting is replaced.
            using ( var stream = File.Open( this.ConfigFile, FileMode.Create, FileAccess.Write ) )
            {
                using ( var writer = XmlWriter.Create( stream, new XmlWriterSettings() { Indent = true } ) )
                {
                    configDocument.Save(writer);
                }
            }


            return true;
        }

        /// <summary>
        /// Returns the first child element whose local name and namespace both match, so a null ns
        /// matches only elements without a namespace. When none matches, a new element is appended
        /// last. A document has no OwnerDocument, hence the fallback to parent itself.
        /// </summary>
        private XmlElement GetOrCreate( XmlNode parent, string elementName, string ns = null )
        {
            ns = ns ?? "";

            foreach ( var child in parent.ChildNodes )
            {
                var element = child as XmlElement;
                if ( element != null && element.LocalName == elementName && element.NamespaceURI == ns)
                {
                    return element;
                }
            }

            var newElement = ( parent as XmlDocument ?? parent.OwnerDocument ).CreateElement( null, elementName, ns);
            parent.AppendChild( newElement );

            this.Log.LogMessage( MessageImportance.Low, "Creating element '{0}' in parent '{1}'.", elementName, parent.Name );

            return newElement;
        }
    }

    public sealed class PostSharp30GetDirectory : Task
    {
        ITaskItem directory;

        [Output]
        public ITaskItem Directory
        {
            get { return this.directory; }
            set { this.directory = value; }
        }

        public override bool Execute()
        {
            // For an assembly at C:\a\b\tasks\x.dll the output is C:\a\b, two levels above the
            // file.
            var codebase = Path.GetFullPath( GetType().GetTypeInfo().Assembly.Location );
            var directory1 = Path.GetDirectoryName( codebase );
            var directory2 = Path.GetDirectoryName( directory1 );
            directory = new TaskItem( directory2 );

            return true;
        }
    }
}
