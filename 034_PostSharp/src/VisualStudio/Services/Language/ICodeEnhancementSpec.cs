/*
 * Immutable spec naming the ICodeElement to enhance; ILanguageAdapter.GetRewriterAsync takes one
 * and returns an ICodeEnhancer or null.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language;

[Immutable]
[HasInherited]
public interface ICodeEnhancementSpec
{
    ICodeElement CodeElement { get; }
}
