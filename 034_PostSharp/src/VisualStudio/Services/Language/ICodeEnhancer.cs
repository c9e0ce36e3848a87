/*
 * Immutable code enhancer shown by Title and keyed by EquivalenceKey;
 * ILanguageService.ApplyCodeRewritesAsync accepts a sequence of them.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

// ReSharper disable InconsistentNaming

namespace PostSharp.VisualStudio.Services.Language;

[Immutable]
[HasInherited]
public interface ICodeEnhancer
{
    string Title { get; }

    string EquivalenceKey { get; }
}
