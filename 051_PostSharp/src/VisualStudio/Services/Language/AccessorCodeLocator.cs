/*
 * Finds an accessor's keyword in the editor text. It takes the element's header, then asks the
 * parser for the last keyword in it, positioned from where the header starts.
 */
using EnvDTE;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
  class AccessorCodeLocator : PropertyCodeLocator
  {
    public AccessorCodeLocator(BaseCodeParser parser) : base(parser)
    {
    }

    public override TextBufferRange GetCodeLocation(CodeElement codeElement)
    {
      TextPoint startPoint;
      string header = this.GetHeader(codeElement, out startPoint);
      if (header == null)
      {
        return null;
      }

      // The header's start line and column let the parser place the token at its buffer position.
      TextToken token = this.parser.GetLastKeyword(header, startPoint.Line, startPoint.LineCharOffset); 
      
      if (token != null)
      {
        return new TextBufferRange(token);
      }
      else
      {
        return null;
      }
      
    }
  }
}
