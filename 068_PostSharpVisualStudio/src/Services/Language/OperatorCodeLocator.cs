/*
 * Locates an operator by taking the element's header and start point from the base class, then
 * asking the parser for the operator keyword there; it returns null when either step yields
 * nothing.
 */
using EnvDTE;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
    [PostSharp.Patterns.Threading.ImmutableAttribute]
    internal class OperatorCodeLocator : global::PostSharp.VisualStudio.Services.Language.MethodCodeLocator
    {
      public override PostSharp.VisualStudio.Model.Code.TextBufferRange GetCodeLocation (EnvDTE.CodeElement codeElement)
      {
        TextPoint startPoint;
        var header = GetHeader(codeElement, out startPoint);
        if (header == null) 
          return null;
        
        // The parser gets the start point's line and its offset within that line.
        var token = this.parser.GetOperatorKeyword(header, startPoint.Line, startPoint.LineCharOffset);
        if (token != null)
          return new TextBufferRange(token);
        
        return null;
      }
    }
}
