/*
 * Maps an EnvDTE CodeElement to a text buffer range, or null.
 */
using EnvDTE;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language;

public interface ICodeLocator
{
    TextBufferRange? GetCodeLocation(CodeElement codeElement);
}
