/*
 * Wraps one XML element of a project document and exposes its Name attribute and a readable,
 * writable Condition attribute. Each section keeps references to its owning ProjectDocument and
 * its element, and subclasses reach the element through XmlElement.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Xml;

namespace PostSharp.VisualStudio.Services.Serialization
{
    [Synchronized]
    public class ProjectSection
    {
        [Reference]
        private readonly ProjectDocument document;

        [Reference]
        private readonly XmlElement xmlElement;

        protected ProjectSection( ProjectDocument document, XmlElement xmlElement )
        {
            this.document = document;
            this.xmlElement = xmlElement;
        }

        public ProjectDocument Project
        {
            get { return this.document; }
        }

        public string Name
        {
            get { return this.xmlElement.GetAttribute( "Name" ); }
        }

        public string Condition
        {
            get { return this.xmlElement.GetAttribute( "Condition", this.GetProjectNamespace() ); }
            set
            {
                string projectNamespace = this.GetProjectNamespace();
                XmlAttribute attribute = this.xmlElement.GetAttributeNode( "Condition", projectNamespace );
                // An existing Condition attribute is updated in place. A new one is created only
                // when it is missing, with the prefix the owning document maps to the namespace.
                if ( attribute == null )
                {
                    attribute = this.xmlElement.OwnerDocument.CreateAttribute(
                        this.document.GetPrefix( projectNamespace ),
                        "Condition",
                        projectNamespace );
                    this.xmlElement.SetAttributeNode( attribute );
                }

                attribute.Value = value;
            }
        }

        private string GetProjectNamespace()
        {
            // An element already in the configuration namespace gets an unqualified Condition. An
            // element in any other namespace gets the attribute qualified by the configuration
            // namespace.
            if ( this.xmlElement.NamespaceURI == "http://schemas.postsharp.org/1.0/configuration" )
            {
                return null;
            }
            else
            {
                return "http://schemas.postsharp.org/1.0/configuration";
            }
        }

        protected XmlElement XmlElement
        {
            get { return this.xmlElement; }
        }
    }
}
