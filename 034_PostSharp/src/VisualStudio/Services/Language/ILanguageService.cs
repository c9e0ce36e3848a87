using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Language;

/// <summary>
/// Gives access to language-specific services in PostSharp.
/// </summary>
public interface ILanguageService : IAsyncInitializedService
{
    /// <summary>
    /// Gets the implementation of the default language.
    /// </summary>
    ILanguageAdapter DefaultLanguageAdapter { get; }

    /// <summary>
    /// Gets the <see cref="ILanguageAdapter"/> associated with a language GUID.
    /// </summary>
    ILanguageAdapter GetLanguageAdapter(Guid languageGuid);

    ILanguageAdapter GetLanguageAdapter(DeclarationInfo declaration);

    ILanguageAdapter GetLanguageAdapter(PsProjectInfo project);

    bool IsSourceCodeFileCaptionSupported(string caption);

    /// <summary>
    /// Checks whether the project is supported.
    /// </summary>
    bool IsProjectSupported(EnvDTE.Project project);

    /// <summary>
    /// Gets a short description of a project type.
    /// </summary>
    string FormatProjectKind(EnvDTE.Project project);

    ValueTask ApplyCodeRewritesAsync(IEnumerable<ICodeEnhancer> rewriters, CancellationToken cancellationToken);
}
