/*
 * Finds the accessor keyword of a code element in the editor buffer. It gets the header text and
 * its start point from GetHeader, asks the parser for the last keyword in that text, and wraps the
 * token as a range.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class AccessorCodeLocator : PropertyCodeLocator
    {
        public AccessorCodeLocator(BaseCodeParser parser) : base(parser)
        {
        }

        public override TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            // Parse the declaration.
            TextPoint startPoint;
            string header = this.GetHeader(codeElement, out startPoint);
            if (header == null)
            {
                return null;
            }

            // Get the keyword.
            TextToken accessor = this.parser.GetLastKeyword(
                header,
                startPoint.Line,
                startPoint.LineCharOffset);

            // Return the location.
            if (accessor != null)
            {
                return new TextBufferRange(accessor);
            }
            else
            {
                // A missing keyword logs a warning and returns null. A missing header at the
                // earlier check returns null without any trace.
                TraceUtility.TraceWarning("Warning: cannot find the accessor keyword on {0}.", codeElement.Name);
                return null;
            }
        }
    }
}
