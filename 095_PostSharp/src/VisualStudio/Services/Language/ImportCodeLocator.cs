/*
 * Finds the text range of an import's namespace name by reading the import's source text and
 * locating the namespace inside it, so the range covers only the name.
 */
using System;
using EnvDTE80;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class ImportCodeLocator : ICodeLocator
    {
        public PostSharp.VisualStudio.Model.Code.TextBufferRange GetCodeLocation( EnvDTE.CodeElement codeElement )
        {
            var codeImport = (CodeImport) codeElement;

            var startPoint = codeImport.StartPoint;
            var text = codeImport.StartPoint.CreateEditPoint().GetText( codeImport.EndPoint );
            
            // Columns are the start offset plus the name's position in the text: for "using
            // System.Linq;" at offset 5, IndexOf gives 6, so the range runs from 11 to 22.
            return new Model.Code.TextBufferRange( startPoint.Line, startPoint.LineCharOffset + text.IndexOf(codeImport.Namespace), startPoint.LineCharOffset + text.IndexOf(codeImport.Namespace) + codeImport.Namespace.Length);
        }
    }
}
