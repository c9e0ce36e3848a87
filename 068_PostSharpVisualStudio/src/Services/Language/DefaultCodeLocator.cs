/*
 * Maps a Visual Studio code-model element to a text buffer range that starts at the element's
 * start point for the configured part and spans its name, returning null when the start point
 * cannot be read.
 */
using System;
using EnvDTE;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;


namespace PostSharp.VisualStudio.Services.Language
{
    [PostSharp.Patterns.Threading.ImmutableAttribute]
    internal class DefaultCodeLocator :
      ICodeLocator
    {
      private readonly EnvDTE.vsCMPart part;
      
      public PostSharp.VisualStudio.Model.Code.TextBufferRange GetCodeLocation (EnvDTE.CodeElement codeElement)
      {
        EnvDTE.TextPoint startPoint;
        try
        {
            startPoint = codeElement.GetStartPoint(part);
        }
        catch (Exception e)
        {
            // Any exception is logged as a warning rather than rethrown, so callers must handle a
            // null range.
            TraceUtility.TraceWarning("Cannot get location of {0}: {1}", new object[]
            {
                codeElement.FullName,
                e.Message
            });
            return null;
        }
        
        // The length is the simple name's, e.g. "Foo" gives 3.
        return new TextBufferRange(startPoint, codeElement.Name.Length);
      }
      
      public DefaultCodeLocator (EnvDTE.vsCMPart part)
      {
        this.part = part;
      }
    }
}
