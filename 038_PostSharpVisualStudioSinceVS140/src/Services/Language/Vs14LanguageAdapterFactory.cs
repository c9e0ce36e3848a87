/*
 * Finds the language adapter for a language, either directly by its GUID or, for a declaration,
 * through the Roslyn project whose assembly name equals the declaration's assembly full name,
 * using that project's language name. Adapters sit in two dictionaries, one keyed by GUID and one
 * by Roslyn language name, and a separate default adapter is exposed. Static tables give the base
 * factory the supported source file patterns and the project file extensions with their language
 * names. The factory is exported through MEF as an ILanguageAdapterFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.Patterns.Threading;
using System.ComponentModel.Composition;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using System.CodeDom.Compiler;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    [Export(typeof(ILanguageAdapterFactory))]
    internal class Vs14LanguageAdapterFactory : BaseLanguageAdapterFactory
    {
        [Child()]
        private AdvisableDictionary<Guid, ILanguageAdapter> languageAdaptersByGuid;
        [Child()]
        private AdvisableDictionary<string, ILanguageAdapter> languageAdaptersByRoslynName;
        [Reference()]
        private readonly ILanguageAdapter defaultLanguageAdapter;
        private static readonly ImmutableArray<string> supportedSourceCodeFileExtensions;
        private static readonly ImmutableDictionary<string, string> supportedProjectFileExtensions;
        [Reference()]
        private readonly Lazy<VisualStudioWorkspace> workspace;

        static Vs14LanguageAdapterFactory()
        {
            // Entries are wildcard patterns such as "*.cs", not bare extensions.
            supportedSourceCodeFileExtensions = ImmutableArray.Create<string>("*.cs", "*.vb");
            // Maps a project file extension to a language display name, so ".vbproj" gives "Visual
            // Basic".
            supportedProjectFileExtensions = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { ".csproj", "C#" },
                { ".vbproj", "Visual Basic" }
            }.ToImmutableDictionary();
        }

        public override ILanguageAdapter DefaultLanguageAdapter
        {
            get
            {
                return this.defaultLanguageAdapter;
            }
        }
        public override ILanguageAdapter GetLanguageAdapter(DeclarationInfo declaration)
        {
            ILanguageAdapter languageAdapter = null;
            // Reading Value creates the workspace on the first lookup, not when the factory is
            // constructed.
            Solution currentSolution = this.workspace.Value.CurrentSolution;
            if ((currentSolution == null))
            {
                TraceUtility.TraceWarning("No current solution.");
                return null;
            }
            // The first project whose AssemblyName equals the declaration's assembly full name
            // wins, so two projects with the same name resolve to whichever comes first.
            Project project = currentSolution.Projects.FirstOrDefault<Project>(new Func<Project, bool>(
                        p => p.AssemblyName == declaration.Assembly.FullName));
            if ((project != null))
            {
                // A failed TryGetValue leaves languageAdapter null, so an unknown language is
                // traced and null is returned.
                if ((this.languageAdaptersByRoslynName.TryGetValue(project.Language, out languageAdapter) == false))
                {
                    TraceUtility.TraceWarning("No adapter registered for language \'{0}\'.", project.Language);
                }
            }
            else
            {
                // When no project matches, null is returned without a trace warning.
                return null;
            }
            return languageAdapter;
        }
        public override ILanguageAdapter GetLanguageAdapter(Guid languageGuid)
        {
            ILanguageAdapter languageAdapter;
            // An unregistered GUID is traced and leaves the out value null, which becomes the
            // result.
            if ((this.languageAdaptersByGuid.TryGetValue(languageGuid, out languageAdapter) == false))
            {
                TraceUtility.TraceWarning("No adapter registered for language \'{0}\'.", languageGuid);
            }
            return languageAdapter;
        }
        protected override ImmutableDictionary<string, string> SupportedProjectFileExtensions
        {
            get
            {
                return supportedProjectFileExtensions;
            }
        }
        protected override ImmutableArray<string> SupportedSourceCodeFileExtensions
        {
            get
            {
                return supportedSourceCodeFileExtensions;
            }
        }

    }
}
