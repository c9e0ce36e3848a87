/*
 * Locates an operator's keyword token in the source header obtained through the base method
 * locator and returns its range, or null when either step fails.
 */
using EnvDTE;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Model.Code;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.Language
{
    class OperatorCodeLocator : MethodCodeLocator
    {
        public OperatorCodeLocator(BaseCodeParser parser) : base(parser)
        {
        }

        public override TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            TextPoint startPoint;
            var source = GetHeader(codeElement, out startPoint );
            if ( source == null)
                return null;

             // The keyword search starts at the header's start line and character offset.
             TextToken nameToken = this.parser.GetOperatorKeyword( source, startPoint.Line, startPoint.LineCharOffset );


            if (nameToken != null)
            {
                return new TextBufferRange( nameToken );
            }

            // No keyword found also yields null.
            return null;
        }

  
    }
}
