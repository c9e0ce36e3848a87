/*
 * Narrows an operator declaration's location to its operator keyword, using the header found by
 * the inherited method locator and the parser.
 */
using EnvDTE;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.SyntaxTree;

namespace PostSharp.VisualStudio.Services.Language
{
    [Patterns.Threading.Immutable]
    internal class OperatorCodeLocator : MethodCodeLocator
    {
        public override TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            var header = this.GetHeader(codeElement, out var headerPoint);
            if (header is null)
            {
                // No header or no keyword yields null rather than a range, so callers must handle
                // a missing location.
                return null;
            }

            var operatorKeyword = this.parser.GetOperatorKeyword(header, headerPoint.Line, headerPoint.LineCharOffset);
            return operatorKeyword != null
                ? new TextBufferRange(operatorKeyword)
                : null;
        }
    }
}
