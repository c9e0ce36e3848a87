/*
 * Adds helpers to XmlElement for reading the text of a child element, as a string or as an
 * integer. Another helper finds or declares a prefix for a namespace on the document's root
 * element.
 */
using System;
using System.Xml;
using System.Globalization;

namespace PostSharp.VisualStudio.View.LearningHub
{
    static class XmlElementExtensions
    {
        public static string GetElementString( this XmlElement element, string elementName )
        {
            // The name is used as an XPath expression relative to this element. If nothing
            // matches, or the match is not an element, the result is null.
            var indexEntry = element.SelectSingleNode( elementName ) as XmlElement;
            if (indexEntry == null)
                return null;
            return indexEntry.InnerText;
        }

        public static int GetElementInt32( this XmlElement element, string elementName, int defaultValue = 0 )
        {
            string text = element.GetElementString( elementName );
            int value;
            // A missing element and text that is not an integer both give defaultValue.
            if (text != null && Int32.TryParse( text, out value ))
                return value;
            return defaultValue;
        }

        private static string HintPrefix( string preferredPrefix, int attempt )
        {
            if (attempt == 0)
                return preferredPrefix;
            // For example, prefix "ps" with attempt 2 gives "ps2". The invariant culture keeps the
            // digits ASCII.
            return preferredPrefix + attempt.ToString( CultureInfo.InvariantCulture );
        }

        public static string GetPrefix( this XmlNode context, string ns, string preferredPrefix )
        {
            string prefix = context.GetPrefixOfNamespace( ns );
            // An empty or whitespace result means no usable prefix is in scope. That includes the
            // namespace being the default namespace, which has no prefix.
            if (!string.IsNullOrWhiteSpace( prefix ))
                return prefix;
            int attempt = 0;
            // Candidates are tried in order: the preferred prefix, then it plus 1, plus 2 and so
            // on. The first one not yet bound on the root element is chosen. For example, if "ps"
            // is already bound to another namespace, "ps1" is tried next.
            while (!string.IsNullOrEmpty(context.OwnerDocument.DocumentElement.GetNamespaceOfPrefix( prefix = HintPrefix( preferredPrefix, attempt ) )))
            {
                ++attempt;
            }
            // The declaration goes on the root element, so the prefix is in scope for every node
            // in the document.
            context.OwnerDocument.DocumentElement.SetAttribute( "xmlns:" + prefix, ns );
            return prefix;

        }
    }


}
