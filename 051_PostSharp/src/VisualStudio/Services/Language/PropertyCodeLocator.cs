/*
 * Finds a property's name in the editor text. Its header spans the whole element, and the parser
 * picks the property name out of it, positioned from the header's start.
 */
using EnvDTE;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
  class PropertyCodeLocator : MethodCodeLocator
  {
    public PropertyCodeLocator(BaseCodeParser parser) : base(parser)
    {
    }

    /// <summary>
    /// The header is the full element range from StartPoint to EndPoint.
    /// </summary>
    protected override void GetHeader(CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint)
    {
      startPoint = codeElement.StartPoint;
      endPoint = codeElement.EndPoint;
    }

    public override TextBufferRange GetCodeLocation(CodeElement codeElement)
    {
      TextPoint startPoint;
      string header = this.GetHeader(codeElement, out startPoint);
      if (header == null)
      {
        return null;
      }

      // A null token, meaning no name was found, is returned as a null range.
      TextToken token = this.parser.GetPropertyName(header, startPoint.Line, startPoint.LineCharOffset); 
      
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
