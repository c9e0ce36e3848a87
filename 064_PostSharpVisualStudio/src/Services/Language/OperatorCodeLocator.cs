/*
 * Locates an operator declaration by reusing the method locator's header lookup and then asking
 * the shared parser for the operator keyword's position. If either step yields null, the lookup
 * returns null.
 */
using PostSharp.VisualStudio.Model.Code;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Implements finding of the location of operator declarations.
    /// </summary>
    internal class OperatorCodeLocator : MethodCodeLocator
    {
        public OperatorCodeLocator(BaseCodeParser parser)
            :base( parser )
        {
        }

        public override TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            TextPoint startPoint;
            var header = GetHeader( codeElement, out startPoint );
            if (header == null)
                return null;

            // The parser searches the header from the start point's line and column.
            var operatorKeyword = this.parser.GetOperatorKeyword(header, startPoint.Line, startPoint.LineCharOffset);

            if (operatorKeyword != null)
                return new TextBufferRange(operatorKeyword);
            else
                return null;
        }
    }
}
