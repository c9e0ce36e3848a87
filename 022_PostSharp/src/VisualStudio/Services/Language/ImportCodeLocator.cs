/*
 * Finds where the imported namespace's name sits inside an import directive, as a range on the
 * directive's first line.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.UI;
using PostSharp.VisualStudio.Utils;
using System;

namespace PostSharp.VisualStudio.Services.Language
{
    [Patterns.Threading.Immutable]
    internal class ImportCodeLocator : ICodeLocator
    {
        public TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            var codeImport = (CodeImport)codeElement;
            var startPoint = codeImport.StartPoint;

            var importCode = startPoint.CreateEditPoint().GetText(codeImport.EndPoint);
            // Columns add the namespace's index within the directive text to the start offset:
            // 'using System.Text;' at offset 1 gives 7 to 18.
            TextBufferRange range = new TextBufferRange(startPoint.Line, startPoint.LineCharOffset + importCode.IndexOf(codeImport.Namespace), startPoint.LineCharOffset + importCode.IndexOf(codeImport.Namespace) + codeImport.Namespace.Length);

            return range;
        }
    }
}
