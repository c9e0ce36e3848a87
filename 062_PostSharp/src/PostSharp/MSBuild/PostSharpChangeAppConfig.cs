/*
 * Adds a binding redirect for one assembly to an application configuration file during a build.
 * Execute loads the file, or starts a bare configuration root when the file is missing, then uses
 * GetOrCreate to reach the runtime and assemblyBinding elements. It stops without writing when a
 * matching dependentAssembly already exists. Otherwise it appends a commented dependentAssembly
 * fragment built from Version and rewrites the whole file.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Xml;
using System.Threading;

namespace PostSharp.MSBuild
{
    public sealed class PostSharpChangeAppConfig : Task
    {
       [Required]
        public string ConfigFile { get; set; }
       
        [Required]
        public string Version { get; set; }

        public bool ClientAttachDebugger { get; set; }

        public override bool Execute()
        {
            if ( this.ClientAttachDebugger )
            {
                DebuggerHelper.AttachDebugger( default(CancellationToken) );
            }

            var nt = new NameTable();
            var document = new XmlDocument( nt );

            var nsmgr = new XmlNamespaceManager( nt );
            // The "b" prefix is used only by the XPath query; assemblyBinding children live in
            // this namespace, so an unprefixed path would not match them.
            nsmgr.AddNamespace( "b", "urn:schemas-microsoft-com:asm.v1" );

            if (File.Exists(ConfigFile))
            {
                Log.LogMessage(MessageImportance.Low, "Loading file '{0}'.", ConfigFile);
                document.Load(ConfigFile);
            }
            else
            {
                // A missing file gives a document with just an empty configuration root. The
                // elements below are added to it, and the file is created on save.
                document.AppendChild(document.CreateElement("configuration"));
            }

            var configurationElement = document.DocumentElement;
            var runtimeElement = this.GetOrCreate(configurationElement, "runtime");
            var assemblyBindingElement = this.GetOrCreate(runtimeElement, "assemblyBinding", "urn:schemas-microsoft-com:asm.v1");

            // Only a direct dependentAssembly child with exactly these attribute values matches.
            // Any such entry leaves the file unwritten, whatever its redirect range.
            if (assemblyBindingElement.SelectSingleNode("b:dependentAssembly/b:assemblyIdentity[@name='PostSharp' and @publicKeyToken='b13fd38b8f9c99d7']", nsmgr) != null)
            {
                Log.LogMessage(MessageImportance.Low, "Binding policy for PostSharp already found. Don't touch it.");
                
                return true;
            }

            var documentFragment = document.CreateDocumentFragment();

            documentFragment.InnerXml =
                string.Format(
                    CultureInfo.InvariantCulture,
                    "<!-- BEGIN: Added by PostSharp -->\r\n" +
                    "                  <dependentAssembly xmlns=\"urn:schemas-microsoft-com:asm.v1\">\r\n" +
                    "                    <assemblyIdentity name=\"PostSharp\"  publicKeyToken=\"b13fd38b8f9c99d7\" culture=\"neutral\" />\r\n" +
                    "                    <bindingRedirect oldVersion=\"{0}.0.0.0-{1}\" newVersion=\"{1}\"/>\r\n" +
                    "                  </dependentAssembly>\r\n" +
                    "                  <!-- END: Added by PostSharp -->\r\n" +
                    "                ", Version.Split( '.' )[0], Version );
            assemblyBindingElement.AppendChild(documentFragment);

            Log.LogMessage(MessageImportance.Low, "Binding policy added to '{0}'.", ConfigFile);

            // FileMode.Create truncates an existing file, so the whole document is rewritten with
            // indentation rather than patched.
            using (var stream = File.Open(ConfigFile, FileMode.Create, FileAccess.Write))
            {
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings() { Indent = true }))
                {
                    document.Save(writer);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first direct child element with this local name and namespace, or appends a
        /// new unprefixed one at the end of parent. A null ns means no namespace, so "runtime"
        /// matches only outside any namespace.
        /// </summary>
        private XmlElement GetOrCreate(XmlNode parent, string elementName, string ns = null)
        {
            ns = ns ?? "";

            foreach (XmlNode child in parent.ChildNodes)
            {
                var el = child as XmlElement;
                if (el != null && el.LocalName == elementName && el.NamespaceURI == ns)
                {
                    return el;
                }
            }

            // A document node has no OwnerDocument, so it is used directly when passed as parent.
            var newElement = (parent as XmlDocument ?? parent.OwnerDocument).CreateElement((string) null, elementName, ns);

            parent.AppendChild( newElement);

            Log.LogMessage( MessageImportance.Low, "Creating element '{0}' in parent '{1}'.", elementName, parent.Name );

            return newElement;
        }
    }
}
