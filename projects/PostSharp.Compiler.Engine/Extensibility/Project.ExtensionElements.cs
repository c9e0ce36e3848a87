using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace PostSharp.Sdk.Extensibility
{
    // The sections of the project's configurations: elements of other XML namespaces than the configuration's (a
    // plug-in's settings, such as the logging plug-in's Logging section), read by the tasks that know them.
    public sealed partial class Project
    {
        /// <summary>
        /// Gets the elements of a local name and XML namespace that the configurations (project files, plug-ins) hold
        /// below their root, in the order of the configurations.
        /// </summary>
        public IEnumerable<ProjectExtensionElement> GetExtensionElements( string localName, string xmlNamespace )
        {
            XName name = XName.Get( localName, xmlNamespace );

            return this.configurations.Where( c => c.Xml != null )
                       .SelectMany( c => c.Xml.Elements( name ).Select( e => new ProjectExtensionElement( e, c.FileName ) ) )
                       .ToList();
        }
    }

    /// <summary>
    /// A section of a configuration (an element of another XML namespace than the configuration's).
    /// </summary>
    public sealed class ProjectExtensionElement
    {
        private XmlElement xmlElement;

        internal ProjectExtensionElement( XElement element, string fileName )
        {
            this.XElement = element;
            this.FileName = fileName;
        }

        public XElement XElement { get; }

        /// <summary>
        /// Gets the element as a DOM element.
        /// </summary>
        public XmlElement XmlElement
        {
            get
            {
                if ( this.xmlElement == null )
                {
                    XmlDocument document = new XmlDocument();
                    using ( XmlReader reader = this.XElement.CreateReader() )
                    {
                        document.Load( reader );
                    }

                    this.xmlElement = document.DocumentElement;
                }

                return this.xmlElement;
            }
        }

        /// <summary>
        /// Gets the file of the configuration that holds the element.
        /// </summary>
        public string FileName { get; }
    }
}
