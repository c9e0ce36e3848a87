using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Scanner of source code locations.
    /// </summary>
    [Immutable]
    internal class MethodCodeLocator : ICodeLocator
    {
        [Reference] protected readonly BaseCodeParser parser;
        private static readonly char[] trimmableChars = new char[] { ' ', '\t', '\r', '\n', ';' };

        public MethodCodeLocator( BaseCodeParser parser )
        {
            this.parser = parser;
        }

        public virtual TextBufferRange GetCodeLocation( EnvDTE.CodeElement codeElement )
        {
            EnvDTE.TextPoint start;
            var header = this.GetHeader( codeElement, out start );

            if ( header == null )
            {
                return null;
            }

            // Get the effective name location from the parser.
            var nameToken = this.parser.GetMethodName( header, start.Line, start.LineCharOffset );

            // Create the text edit range.
            if ( nameToken != null )
            {
                // Parser found a match.
                return new TextBufferRange( nameToken );
            }
            else
            {
                // No match. Return start - Method name length.
                return new TextBufferRange( start, codeElement.Name.Length );
            }
        }

        protected virtual void GetHeader( EnvDTE.CodeElement codeElement, out EnvDTE.TextPoint startPoint, out EnvDTE.TextPoint endPoint )
        {
            startPoint = codeElement.GetStartTextPointStepOver( EnvDTE.vsCMPart.vsCMPartHeader );
            endPoint = null;

            // Prefer the start of the body over EndPoint, because the latter
            // would return the end of the method, not the end of the declaration.
            // EndPoint works for abstract methods, however.
            var function = codeElement as EnvDTE80.CodeFunction2;

            if ( function == null || !function.MustImplement )
            {
                endPoint = codeElement.GetStartTextPointStepOver( EnvDTE.vsCMPart.vsCMPartBody );
            }

            if ( endPoint == null )
            {
                try
                {
                    endPoint = function.EndPoint;
                }
                catch
                {
                    // Ignore when EndPoint has not been set.
                    endPoint = null;
                }
            }
        }

        protected string GetHeader( EnvDTE.CodeElement codeElement, out EnvDTE.TextPoint startPoint )
        {
            EnvDTE.TextPoint end;
            this.GetHeader( codeElement, out startPoint, out end );

            if ( startPoint == null || end == null )
            {
                return null;
            }

            return startPoint.CreateEditPoint().GetText( end ).TrimEnd( trimmableChars );
        }
    }
}
