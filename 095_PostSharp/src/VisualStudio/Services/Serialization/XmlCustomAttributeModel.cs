/*
 * Captures an XML element's name, namespace URI and attributes as an immutable value, built from
 * given parts or from an XmlNode, with attributes held as a name-to-value dictionary.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Xml;

namespace PostSharp.VisualStudio.Services.Serialization
{

    [Immutable]
    internal class XmlCustomAttributeModel
    {

        public string AttributeName { get; private set; }
        public string AttributeNamespace { get; private set; }

        [Child]
        public ImmutableDictionary<string, string> AttributeProperties { get; private set; }

        public XmlCustomAttributeModel( string attributeName, string attributeNamespace, Dictionary<string, string> attributeProperties )
        {
            this.AttributeName = attributeName;
            this.AttributeNamespace = attributeNamespace;
            // Copies the caller's dictionary, so later changes to it don't reach this model.
            this.AttributeProperties = attributeProperties.ToImmutableDictionary();
        }

        public XmlCustomAttributeModel( XmlNode xmlNode )
        {
            this.AttributeName = xmlNode.Name;
            this.AttributeNamespace = xmlNode.NamespaceURI;
            // Nodes without an attribute collection, such as text nodes, leave properties null
            // rather than empty; keys keep any prefix.
            this.AttributeProperties = xmlNode.Attributes != null
                ? xmlNode.Attributes.Cast<XmlAttribute>().ToImmutableDictionary( a => a.Name, a => a.Value )
                : null;
        }
    }
}
