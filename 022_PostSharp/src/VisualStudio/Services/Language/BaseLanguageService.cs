/*
 * Abstract base for language services: derived classes supply the language adapters, the
 * project-file and source-file extension tables, and the code-rewrite step. This base only turns a
 * Visual Studio project into a display name for its kind. It tries the project file extension
 * first, then a fixed table of known kind GUIDs, and finally falls back to the raw kind GUID.
 */
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host.Mef;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Diagnostics;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Packaging;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Connectivity;
using PostSharp.VisualStudio.SyntaxTree;
using PostSharp.VisualStudio.UI.ClassView;
using PostSharp.VisualStudio.UI.ErrorList;
using PostSharp.VisualStudio.UI.SolutionExplorer;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    public abstract class BaseLanguageService : AsyncInitializedObject, ILanguageService
    {
        /// <summary>
        /// Keyed by project kind GUID string; consulted only when the project file extension gave
        /// no match.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> unsupportedProjectKinds =

            new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                // Kinds that cannot be represented by the Roslyn's LanguageNames..
                {"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", "VC++"},
                {"{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", "Solution Folder"},
            }.ToImmutableDictionary();

        public abstract ILanguageAdapter DefaultLanguageAdapter { get; }

        /// <summary>
        /// Keys are compared against Path.GetExtension output, so they include the leading dot
        /// (".csproj" for "App\App.csproj"); values are the names returned by FormatProjectKind.
        /// </summary>
        protected abstract ImmutableDictionary<string, string> SupportedProjectFileExtensions { get; }

        protected abstract ImmutableArray<string> SupportedSourceCodeFileExtensions { get; }

        public abstract ValueTask ApplyCodeRewritesAsync(IEnumerable<ICodeEnhancer> rewriters, CancellationToken cancellationToken);

        /// <summary>
        /// Guards the Path.GetExtension call below, which can throw on such characters under .NET
        /// Framework.
        /// </summary>
        private bool IsValidPath(string fileName)
            => fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;

        public abstract ILanguageAdapter GetLanguageAdapter(Guid languageGuid);

        public abstract ILanguageAdapter GetLanguageAdapter(DeclarationInfo declaration);

        public abstract ILanguageAdapter GetLanguageAdapter(PsProjectInfo project);

        public string FormatProjectKind(Project project)
        {
            var fileName = project.GetUniqueNameSafe();
            var projectKind = project.GetKindSafe();

            // With no unique name, both tables are skipped, so even a known kind such as a
            // solution folder is reported by its GUID.
            if (fileName != null)
            {
                // First, try to match a C# or VB project.
                if (this.IsValidPath(fileName) && this.SupportedProjectFileExtensions.TryGetValue(Path.GetExtension(fileName), out var languageName))
                {
                    return languageName;
                }

                // If not, test for a few unsupported project kinds.
                if (projectKind != null && unsupportedProjectKinds.TryGetValue(projectKind, out languageName))
                {
                    return languageName;
                }
            }

            // If none worked, return the project kind GUID
            return projectKind ?? "unknown";
        }
    }
}
