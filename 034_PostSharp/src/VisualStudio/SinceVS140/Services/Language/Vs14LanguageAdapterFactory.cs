/*
 * Resolves which language adapter serves a declaration or a language GUID inside Visual Studio,
 * and supplies the project and source file extensions the base factory works with. Declaration
 * lookups go through the Roslyn workspace's current solution to find the owning project, then use
 * that project's Roslyn language name as the key. GUID lookups go straight to a second table.
 * Failed lookups log a warning or simply yield null rather than throwing.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Model.Definition;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Solution;
using PostSharp.VisualStudio.Settings;
using PostSharp.VisualStudio.UI.Utilities;
using IAssemblyLocatorService = PostSharp.VisualStudio.Services.Compilation.IAssemblyLocatorService;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    /// <summary>
    /// Exported through MEF under the ILanguageAdapterFactory contract.
    /// </summary>
    [PostSharp.Patterns.Threading.Immutable]
    [Export(typeof(ILanguageAdapterFactory))]
    internal class Vs14LanguageAdapterFactory : BaseLanguageAdapterFactory
    {
        /// <summary>
        /// Adapters keyed by language GUID, read by GetLanguageAdapter(Guid).
        /// </summary>
        [Child] private AdvisableDictionary<Guid, ILanguageAdapter> languageAdaptersByGuid;
        /// <summary>
        /// Adapters keyed by the Roslyn Project.Language string, read when resolving a declaration
        /// through its project.
        /// </summary>
        [Child]	private AdvisableDictionary<string, ILanguageAdapter> languageAdaptersByRoslynName;
        [Reference] private readonly ILanguageAdapter defaultLanguageAdapter;


        /// <summary>
        /// Runs once before the type is first used, so both static extension tables are filled
        /// before any instance reads them.
        /// </summary>
        static Vs14LanguageAdapterFactory()
        {
            supportedSourceCodeFileExtensions = ImmutableArray.Create("*.cs", "*.vb");
            // Case-insensitive keys mean ".CSPROJ" and ".csproj" both map to "C#"; the mutable
            // dictionary only serves as a builder and is frozen into an immutable one.
            supportedProjectFileExtensions = new System.Collections.Generic.Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
                                                 {
                                                     {
                                                         ".csproj", "C#"
                                                     },
                                                     {
                                                         ".vbproj", "Visual Basic"
                                                     }
                                                 }.ToImmutableDictionary();
        }

        public override ILanguageAdapter DefaultLanguageAdapter { get { return this.defaultLanguageAdapter; } }

        public override ILanguageAdapter GetLanguageAdapter(DeclarationInfo declaration)
        {
            ILanguageAdapter languageAdapter;

            // Value creates the workspace on first access; CurrentSolution is read on each call,
            // so lookups follow the solution as it changes.
            var solution = this.workspace.Value.CurrentSolution;

            if (solution == null)
            {
                TraceUtility.TraceWarning("No current solution.");
                return null;
            }

            // The project is chosen by exact equality of its assembly name with the declaration's
            // assembly full name, and the first match wins.
            var project = solution.Projects.FirstOrDefault(p => p.AssemblyName == declaration.Assembly.FullName);

            if (project != null)
            {
                // TryGetValue leaves languageAdapter null on a miss, so the method returns null
                // after the warning.
                if (!this.languageAdaptersByRoslynName.TryGetValue(project.Language, out languageAdapter))
                {
                    TraceUtility.TraceWarning("No adapter registered for language '{0}'.", project.Language);                    
                }
            } else
            {
                // No project in the solution matches the declaration's assembly, so null is
                // returned without a warning.
                return null;
            } 

            return languageAdapter;
        }

        public override ILanguageAdapter GetLanguageAdapter(Guid languageGuid)
        {
            ILanguageAdapter languageAdapter;
            // A miss leaves languageAdapter null, so callers get null after the warning is logged.
            if (!this.languageAdaptersByGuid.TryGetValue(languageGuid, out languageAdapter))
            {
                TraceUtility.TraceWarning("No adapter registered for language '{0}'.", languageGuid);
            }

            return languageAdapter;
        }

        protected override ImmutableDictionary<string, string> SupportedProjectFileExtensions { get { return supportedProjectFileExtensions; } }

        protected override ImmutableArray<string> SupportedSourceCodeFileExtensions { get { return supportedSourceCodeFileExtensions; } }
        private static readonly ImmutableArray<string> supportedSourceCodeFileExtensions;
        private static readonly ImmutableDictionary<string, string> supportedProjectFileExtensions;
        /// <summary>
        /// Lazy, so the workspace is only obtained when a declaration lookup first needs it.
        /// </summary>
        [Reference] private readonly Lazy<VisualStudioWorkspace> workspace;
    }
}
