/*
 * Finds the buffer range to highlight for an event code element. An event without an adder goes to
 * a default locator that uses the navigate part. Otherwise the element's whole text, attributes
 * included, is read between its start and end points. It is then passed with the start line and
 * offset to the parser's property-name lookup. If no name token is found, the range starts at the
 * start point and spans the element name's length. If either point cannot be obtained, the result
 * is null.
 */
#region

using EnvDTE;
using EnvDTE80;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using System;
using System.Runtime.InteropServices;

#endregion

namespace PostSharp.VisualStudio.Services.Language
{
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;

    [Immutable]
    internal class EventCodeLocator : ICodeLocator
    {
        [Child]
        private readonly DefaultCodeLocator defaultCodeLocator = new DefaultCodeLocator( vsCMPart.vsCMPartNavigate );

        [Reference]
        private readonly BaseCodeParser parser;

        public EventCodeLocator( BaseCodeParser parser )
        {
            this.parser = parser;
        }

        public virtual TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
            // The cast throws InvalidCastException if a non-event element is passed.
            CodeEvent codeEvent = (CodeEvent) codeElement;

            if ( codeEvent.Adder == null )
            {
                return this.defaultCodeLocator.GetCodeLocation( codeElement );
            }

            TextPoint startPoint;
            string text = this.GetText( codeElement, out startPoint );

            if ( text == null )
            {
                return null;
            }

            // The start line and character offset let the parser give the returned token buffer
            // coordinates, so it can become a range directly.
            TextToken propertyName = this.parser.GetPropertyName( text, startPoint.Line, startPoint.LineCharOffset );
            if ( propertyName != null )
            {
                return new TextBufferRange( propertyName );
            }
            else
            {
                // This fallback counts Name.Length characters from the start of the whole element,
                // which includes its attributes.
                return new TextBufferRange( startPoint, codeElement.Name.Length );
            }
        }

        /// <summary>
        /// Each point is fetched in its own try block, so a failure on one is logged and nulled
        /// without losing the other. Both out parameters are assigned on every path, as C#
        /// requires.
        /// </summary>
        private void GetText( CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint )
        {
            try
            {
                startPoint = codeElement.GetStartPoint( vsCMPart.vsCMPartWholeWithAttributes );
            }
            catch ( COMException )
            {
                TraceUtility.TraceError( "{0}.GetHeader: cannot get the start point of {1} ({2}).", this.GetType().Name, codeElement.Name, codeElement.Kind );
                startPoint = null;
            }

            try
            {
                endPoint = codeElement.GetEndPoint( vsCMPart.vsCMPartWholeWithAttributes );
            }
            catch ( COMException )
            {
                TraceUtility.TraceError( "{0}.GetHeader: cannot get the end point of {1} ({2}).", this.GetType().Name, codeElement.Name, codeElement.Kind );
                endPoint = null;
            }
        }

        private string GetText( CodeElement codeElement, out TextPoint startPoint )
        {
            TextPoint endPoint;
            this.GetText( codeElement, out startPoint, out endPoint );

            if ( startPoint == null || endPoint == null )
            {
                return null;
            }

            // Trailing spaces, tabs and line breaks are trimmed so the text handed to the parser
            // ends at the element's last visible character.
            return startPoint.CreateEditPoint().GetText( endPoint ).TrimEnd( ' ', '\t', '\r', '\n' );
        }
    }
}
