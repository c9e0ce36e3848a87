/*
 * Locates an accessor's keyword by taking the whole element text through PropertyCodeLocator's
 * bounds and asking the language parser for the last keyword in it.
 */
using PostSharp.VisualStudio.Model.Code;
using System.Diagnostics;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.Language
{
    internal class AccessorCodeLocator : PropertyCodeLocator
    {
        public AccessorCodeLocator( BaseCodeParser parser )
            : base( parser )
        {

        }

        /// <summary>
        /// When no keyword is found, a warning is traced and null is returned, with no fallback
        /// range.
        /// </summary>
        public override TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
            TextPoint startPoint;
            string header = this.GetHeader(codeElement, out startPoint);
            if (header == null)
                return null;

            TextToken keywordToken;

            keywordToken = this.parser.GetLastKeyword(
                header,
                startPoint.Line,
                startPoint.LineCharOffset );


            if ( keywordToken != null )
                return new TextBufferRange( keywordToken );
            else
                Trace.TraceWarning( "Warning: cannot find the accessor keyword on {0}.", codeElement.Name );

            return null;
        }
    }
}
