using System;
using System.IO;
using System.Linq;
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
            NameTable nt = new NameTable();
            XmlDocument doc = new XmlDocument(nt);
            // With no resolver, external resources such as DTDs are not fetched while loading.
            doc.XmlResolver = null;
            XmlNamespaceManager xmlNsm = new XmlNamespaceManager(nt);
            // The "b" prefix exists only for the XPath query below; the document's own prefixes do
            // not matter.
            xmlNsm.AddNamespace("b", "urn:schemas-microsoft-com:asm.v1");

            if ( File.Exists(this.ConfigFile) )
            {
                this.Log.LogMessage(MessageImportance.Low, "Loading file '{0}'.", this.ConfigFile);
                doc.Load(this.ConfigFile);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("configuration"));
            }

            XmlElement rootElement = doc.DocumentElement;
            XmlElement runtimeElement = this.GetOrCreate(rootElement, "runtime");
            XmlElement assemblyBindingElement = this.GetOrCreate(runtimeElement, "assemblyBinding", "urn:schemas-microsoft-com:asm.v1");


            // Test if binding redirect for PostSharp already exist.
            if (
                assemblyBindingElement.SelectSingleNode( "b:dependentAssembly/b:assemblyIdentity[@name='PostSharp' and @publicKeyToken='b13fd38b8f9c99d7']", xmlNsm ) != null )
            {
                // An existing redirect is kept even if it targets another version, and the file is
                // not rewritten.
                this.Log.LogMessage(MessageImportance.Normal, "Binding policy for PostSharp already found. Don't touch it.");
                return true;
            }

            XmlDocumentFragment fragment = doc.CreateDocumentFragment();
            fragment.InnerXml = String.Format( @"<!-- BEGIN: Added by PostSharp -->
      <dependentAssembly xmlns=""urn:schemas-microsoft-com:asm.v1"">
        <assemblyIdentity name=""PostSharp""  publicKeyToken=""b13fd38b8f9c99d7"" culture=""neutral"" />
        <bindingRedirect oldVersion=""3.0.0.0-{0}"" newVersion=""{0}""/>
      </dependentAssembly>
      <!-- END: Added by PostSharp -->
    ", this.Version );
            assemblyBindingElement.AppendChild(fragment);
            this.Log.LogMessage(MessageImportance.Normal, "Binding policy added to '{0}'.", this.ConfigFile);
         
            // Overwrites ConfigFile in place, or creates it when it did not exist.
            using ( XmlWriter writer = XmlWriter.Create(this.ConfigFile, new XmlWriterSettings { Indent = true } ))
            {
                doc.Save( writer );
            }

         

            return true;
        }

        /// <summary>
        /// Returns the first direct child element with this local name and namespace, or appends a
        /// new one. A null ns means no namespace, so an element carrying any namespace does not
        /// match.
        /// </summary>
        private XmlElement GetOrCreate(XmlNode parent, string elementName, string ns = null)
        {
            ns = ns ?? "";

            foreach ( XmlElement child in parent.ChildNodes.OfType<XmlElement>() ) 
            {
                if ( child.LocalName == elementName && child.NamespaceURI == ns )
                {
                    return child;
                }
            }

            // The parent can be the document itself, which has no OwnerDocument.
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            var newNode = doc.CreateElement( null, elementName, ns );
            parent.AppendChild( newNode );
            this.Log.LogMessage(MessageImportance.Low, "Creating element '{0}' in parent '{1}'.", elementName, parent.Name);

            return newNode;
        }
    }
}
