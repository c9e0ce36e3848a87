using PostSharp.Patterns.Diagnostics.Backstage.PostMortem;
using System;
using System.Linq;
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// CodeLocator extension for ImportClass
    /// </summary>
    [Immutable]
    class ImportCodeLocator : ICodeLocator
    {
        /// <summary>
        /// Converts a reference to namespace to a text code location suitable for showing a call stack frame.
        /// </summary>
        /// <param name="codeElement">Import namespace</param>
        /// <returns><see cref="TextBufferRange"/> locating text range in Imports element</returns>
        public TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            EnvDTE80.CodeImport importCode = (EnvDTE80.CodeImport)codeElement;
            //get start point of the namespace text in Imports
            var pointStart = importCode.StartPoint;
            //get the text in Imports starting from namespace until end of Imports statement
            string copiedText = importCode.StartPoint.CreateEditPoint().GetText(importCode.EndPoint);
            //create a new text range codelocation based on imports namespace
            var result = new TextBufferRange(pointStart.Line,
                pointStart.LineCharOffset + copiedText.IndexOf(importCode.Namespace),
                pointStart.LineCharOffset + copiedText.IndexOf(importCode.Namespace) + importCode.Namespace.Length);
            return result;
        }
    }
}
