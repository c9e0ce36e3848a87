/*
 * Maps a code model method to the editor range of its name. The header text runs from the header
 * start to the body start, or to the element's end when it must be implemented elsewhere. That
 * text is trimmed and passed to the parser with its start position, and subclasses change its
 * bounds by overriding the three-argument GetHeader.
 */
using System;
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class MethodCodeLocator : ICodeLocator
    {
        /// <summary>
        /// These characters are stripped from the end of the header, so text such as an abstract
        /// declaration ending in ';' or a line break reaches the parser without them.
        /// </summary>
        private static readonly char[] trimmableChars = { ' ', '\t', '\r', '\n', ';' };

        [Reference]
        protected readonly BaseCodeParser parser;

        protected MethodCodeLocator( BaseCodeParser parser )
        {
            this.parser = parser;
        }

        public virtual TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
            
            var header        = this.GetHeader( codeElement, out var startPoint );
            if (header == null)
            {
                return null;
            }

            var name = this.parser.GetMethodName( header, startPoint.Line, startPoint.LineCharOffset );
            
            if (name != null)
            {
                return new TextBufferRange( name );
            }

            // The parser found nothing, so highlight as many characters as the element's name has,
            // starting at the header start.
            return new TextBufferRange( startPoint, codeElement.Name.Length );

        }

        protected virtual void GetHeader( CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint )
        {
            startPoint = codeElement.GetStartTextPointStepOver( vsCMPart.vsCMPartHeader );
            endPoint   = null;

            var codeFunction = codeElement as CodeFunction2;
            // Members marked MustImplement have no body, so their header ends at the element's end
            // point instead.
            if ( codeFunction == null || !codeFunction.MustImplement )
            {
                endPoint = codeElement.GetStartTextPointStepOver( vsCMPart.vsCMPartBody );
            }

            if ( endPoint == null )
            {
                try
                {
                    endPoint = codeFunction.EndPoint;
                }
                catch
                {
                    // This is needed here to prevent some bug in VS.
                    // The cause was investigated but not fixed yet.
                    endPoint = null;
                }
            }
        }

        protected string GetHeader( CodeElement codeElement, out TextPoint startPoint )
        {
            this.GetHeader( codeElement, out startPoint, out var endPoint);
            // If either bound is missing no text can be read, and callers then return null.
            if ( startPoint == null || endPoint == null )
            {
                return null;
            }

            var editPoint = startPoint.CreateEditPoint();
            return editPoint.GetText( endPoint ).TrimEnd(trimmableChars );
        }
    }
}
