/*
 * Maps Visual Studio language GUIDs to language adapters and finds the adapter for a code
 * declaration. A declaration lookup asks the lazily resolved model service for the owning DTE
 * project, reads that project's code-model language GUID and looks it up in the adapter
 * dictionary. It returns null when there is no project, no registered adapter or a COM failure. It
 * also gives its base class the C# source and project file extensions.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Services.Language
{
    [Aspects.Internals.HasOnInstanceConstructed]
    [Immutable]
    [Export(typeof(ILanguageAdapterFactory))]
    internal class Vs11LanguageAdapterFactory : BaseLanguageAdapterFactory
    {
        /// <summary>
        /// Adapters keyed by code-model language GUID; a GUID with no entry makes
        /// GetLanguageAdapter return null.
        /// </summary>
        [Child]
        private AdvisableDictionary<Guid, BaseLanguageAdapter> languageAdapters;

        [Reference]
        private readonly ILanguageAdapter defaultLanguageAdapter;

        /// <summary>
        /// Resolved on the first Value access, which happens at the first declaration lookup.
        /// </summary>
        [Reference]
        private readonly Lazy<IModelService> modelService;

        public override ILanguageAdapter DefaultLanguageAdapter
        {
            get { return this.defaultLanguageAdapter; }
        }

        public override ILanguageAdapter GetLanguageAdapter( Guid languageGuid )
        {
            BaseLanguageAdapter adapter;
            // A miss is traced as a warning; adapter is then left null and returned.
            if ( !this.languageAdapters.TryGetValue( languageGuid, out adapter ) )
            {
                TraceUtility.TraceWarning( "No adapter registered for language '{0}'.", languageGuid );
            }

            return adapter;
        }

        public override ILanguageAdapter GetLanguageAdapter( DeclarationInfo declaration )
        {
            EnvDTE.Project project = this.modelService.Value.FindProject( declaration );

            if ( project == null )
            {
                return null;
            }

            ILanguageAdapter adapter = null;

            try
            {
                // CodeModel.Language is a GUID string, and reading it from the COM project can
                // throw COMException.
                adapter = this.GetLanguageAdapter( new Guid( project.CodeModel.Language ) );
            }
            catch ( COMException )
            {
                // Cannot get the codemodel, this is a problem of Visual Studio then.
                try
                {
                    // The trace is wrapped as well, since project.FullName is read from the same
                    // COM project; any exception there is dropped and null is returned.
                    TraceUtility.TraceWarning( "Cannot get project.CodeModel.Language for '{0}'.", project.FullName );
                }
                catch
                {

                }

                return null;
            }


            return adapter;
        }

        /// <summary>
        /// File pattern for C# source files.
        /// </summary>
        private static readonly ImmutableArray<string> supportedSourceCodeFileExtensions = ImmutableArray.Create( "*.cs" );

        /// <summary>
        /// Maps the C# project file extension to its language name.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> supportedProjectFileExtensions =
            new Dictionary<string, string>( StringComparer.InvariantCultureIgnoreCase ) { { ".csproj", "C#" } }.ToImmutableDictionary( elem => elem.Key, elem => elem.Value );

        protected override ImmutableDictionary<string, string> SupportedProjectFileExtensions
        {
            get { return supportedProjectFileExtensions; }
        }

        protected override ImmutableArray<string> SupportedSourceCodeFileExtensions
        {
            get { return supportedSourceCodeFileExtensions; }
        }
    }
}
