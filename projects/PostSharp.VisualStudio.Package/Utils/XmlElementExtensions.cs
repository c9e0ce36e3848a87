using System.Xml;

namespace PostSharp.VisualStudio.Utils
{
    /// <summary>
    /// The prefix under which an XML element's document writes a namespace. Declared in no part: written from its
    /// caller (the project-document editor of 095, which adds aspects of any namespace to <c>postsharp.config</c>).
    /// </summary>
    internal static class XmlElementExtensions
    {
        /// <summary>
        /// Gets the prefix declared for the namespace in scope of the element, or declares the preferred prefix (made
        /// unique with a number if another namespace has it) on the element and returns it.
        /// </summary>
        public static string GetPrefix( this XmlElement element, string ns, string preferredPrefix )
        {
            var prefix = element.GetPrefixOfNamespace( ns );
            if ( !string.IsNullOrEmpty( prefix ) || element.NamespaceURI == ns )
            {
                return prefix;
            }

            prefix = preferredPrefix;
            for ( var i = 1; !string.IsNullOrEmpty( element.GetNamespaceOfPrefix( prefix ) ); i++ )
            {
                prefix = preferredPrefix + i;
            }

            element.SetAttribute( "xmlns:" + prefix, ns );
            return prefix;
        }
    }
}
