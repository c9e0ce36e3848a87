/*
 * Reads child element text and integers from XML, and finds or declares namespace prefixes on the
 * owning document's root element. GetElementInt32 builds on GetElementString, and GetPrefix uses
 * HintPrefix to generate candidate prefixes.
 */
using System.Globalization;
using System.Xml;

namespace PostSharp.VisualStudio.View.LearningHub;

internal static class XmlElementExtensions
{
    public static string GetElementString( this XmlElement element, string elementName )
    {
        // elementName is evaluated as an XPath expression; no match, or a match that is not an
        // element, yields null.
        if ( element.SelectSingleNode( elementName ) is not XmlElement subElement )
        {
            return null;
        }

        return subElement.InnerText;
    }

    public static int GetElementInt32( this XmlElement element, string elementName, int defaultValue = 0 )
    {
        var text = element.GetElementString( elementName );
        // Missing or unparsable text falls back, so "abc" returns defaultValue (0 unless given).
        return text != null && int.TryParse( text, out var value ) ? value : defaultValue;
    }

#pragma warning disable VSTHRD010
    private static string HintPrefix( string preferredPrefix, int attempt )
    {
        // Candidates run "p", "p1", "p2", … for preferredPrefix "p".
        return attempt == 0 ? preferredPrefix : preferredPrefix + attempt.ToString( CultureInfo.InvariantCulture );
    }

    // ReSharper disable once PossibleNullReferenceException
    public static string GetPrefix( this XmlNode context, string ns, string preferredPrefix )
    {
        var prefix = context.GetPrefixOfNamespace( ns );

        // An empty or whitespace prefix means the namespace is unbound (or default), so a new
        // prefix is needed.
        if ( !string.IsNullOrWhiteSpace( prefix ) )
        {
            return prefix;
        }

        var i = 0;

        // Probes candidates until one is unbound on the root element.
        while ( !string.IsNullOrEmpty( context.OwnerDocument.DocumentElement.GetNamespaceOfPrefix( prefix = HintPrefix( preferredPrefix, i ) ) ) )
        {
            i++;
        }

        // Declaring on the root makes the prefix valid throughout the document.
        context.OwnerDocument.DocumentElement.SetAttribute( "xmlns:" + prefix, ns );

        return prefix;
    }
#pragma warning restore VSTHRD010
}
