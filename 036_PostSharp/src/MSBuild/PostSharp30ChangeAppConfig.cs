using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Xml;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Alter the .config file of a .NET executable in order to change a binding policy 
    /// for PostSharp 3.0.
    /// </summary>
    public sealed class PostSharp30ChangeAppConfig : Task
    {
        /// <summary>
        /// Gets or sets the file name of the configuration file.
        /// If the file doesn't exist, it is created.
        /// </summary>
        [Required]
        public string ConfigFile { get; set; }

        /// <summary>
        /// Gets or sets the new version of PostSharp to redirect to.
        /// PostSharp 3.0.0 will be redirected to this version.
        /// Updating to a never version would make the application fail to start.
        /// </summary>
        [Required]
        public string Version { get; set; }
                    

        public override bool Execute()
        {
            // See http://support.microsoft.com/kb/315481
            var xmlDocument = new XmlDocument( new NameTable() );
            // With no resolver, DTDs and external entities referenced by the config are not
            // fetched.
            xmlDocument.XmlResolver = null;
            var nsmgr = new XmlNamespaceManager( xmlDocument.NameTable );
            // Prefix b is needed because XPath has no default namespace, and assemblyBinding
            // children are in asm.v1.
            nsmgr.AddNamespace( "b", "urn:schemas-microsoft-com:asm.v1" );

            if ( File.Exists( ConfigFile ) )
            {
                Log.LogMessage( MessageImportance.Low, "Loading file '{0}'.", ConfigFile );

                xmlDocument.Load( ConfigFile );
            }
            else
            {
                // A missing file starts from an empty configuration root; the file is created on
                // save.
                xmlDocument.AppendChild( xmlDocument.CreateElement( "configuration" ) );
            }

            var configuration = xmlDocument.DocumentElement;


            var runtime = GetOrCreate( configuration, "runtime" );
            // GetOrCreate also matches the namespace, so an assemblyBinding outside asm.v1 is not
            // reused.
            var assemblyBinding = GetOrCreate( runtime, "assemblyBinding", "urn:schemas-microsoft-com:asm.v1" );

            // Check whether a node for PostSharp binding redirect is already found.
            var postSharp30Redirect =
                  (XmlElement) assemblyBinding.SelectSingleNode
                ( "b:dependentAssembly/b:assemblyIdentity[@name='PostSharp' and @publicKeyToken='b13fd38b8f9c99d7']",
                  nsmgr );

            // An existing redirect for this name and token is kept even if it targets a different
            // version, so running the task again changes nothing.
            if ( postSharp30Redirect != null )
            {
                Log.LogMessage( MessageImportance.Normal, "Binding policy for PostSharp already found. Don't touch it." );

                return true;
            }

            var bindingPolicyFragment = xmlDocument.CreateDocumentFragment();

            bindingPolicyFragment.InnerXml = string.Format( @"<!-- BEGIN: Added by PostSharp -->
      <dependentAssembly xmlns=""urn:schemas-microsoft-com:asm.v1"">
        <assemblyIdentity name=""PostSharp""  publicKeyToken=""b13fd38b8f9c99d7"" culture=""neutral"" />
        <bindingRedirect oldVersion=""3.0.0.0-{0}"" newVersion=""{0}""/>
      </dependentAssembly>
      <!-- END: Added by PostSharp -->
    ", Version );

            assemblyBinding.AppendChild( bindingPolicyFragment );

            Log.LogMessage( MessageImportance.Normal, "Binding policy added to '{0}'.", ConfigFile );


            var xmlWriterSettings = new XmlWriterSettings { Indent = true };

            // Rewrites the whole file with indentation, so the loaded file's original whitespace
            // is not kept.
            using ( var xmlConfig = XmlWriter.Create( ConfigFile, xmlWriterSettings ) )
            {
                xmlDocument.Save( xmlConfig );
            }

            return true;
        }


        private XmlElement GetOrCreate( XmlNode parent, string elementName, string ns = null )
        {
            // A null namespace becomes empty so it compares equal to the NamespaceURI of an
            // unqualified element.
            ns = ns ?? "";

            foreach ( XmlNode node in parent.ChildNodes )
            {
                var element = node as XmlElement;
                // Only the first matching child is used; any later duplicates are left alone.
                if ( element != null && element.LocalName == elementName && element.NamespaceURI == ns )
                {
                    return element;
                }
            }

            // An XmlDocument has no OwnerDocument, so when the parent is the document it is used
            // directly.
            var document = parent as XmlDocument ?? parent.OwnerDocument;

            var newElement = document.CreateElement( null, elementName, ns );


            parent.AppendChild( newElement );
            Log.LogMessage( MessageImportance.Low, "Creating element '{0}' in parent '{1}'.", elementName, parent.Name );

            return newElement;
        }
    }
}
