/*
 * Holds an XML element's name, namespace URI and attributes as an immutable record, built either
 * from a parsed node or from separate values.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Xml;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Serialization
{
    [Immutable]
    internal class XmlCustomAttributeModel
    {
        public XmlCustomAttributeModel(XmlNode xmlNode)
        {
            this.AttributeName = xmlNode.Name;
            this.AttributeNamespace = xmlNode.NamespaceURI;
            // Keys are qualified names, including any prefix; nodes with no attribute collection
            // leave the dictionary null.
            this.AttributeProperties = xmlNode.Attributes?.Cast<XmlAttribute>().ToImmutableDictionary(a => a.Name, a => a.Value);
        }

        public XmlCustomAttributeModel(string attributeName, string attributeNamespace, Dictionary<string, string> attributeProperties)
        {
            this.AttributeName = attributeName;
            this.AttributeNamespace = attributeNamespace;
            // Takes an immutable snapshot, so later changes to the caller's dictionary are not
            // seen here.
            this.AttributeProperties = attributeProperties.ToImmutableDictionary();
        }

        public string AttributeName { get; private set; }
        public string AttributeNamespace { get; private set; }

        /// <summary>
        /// Marked as a child, so the dictionary is treated as part of this immutable object.
        /// </summary>
        [Child]
        public ImmutableDictionary<string, string> AttributeProperties { get; private set; }
    }
}
