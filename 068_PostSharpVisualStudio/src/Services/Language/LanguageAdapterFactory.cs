using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using EnvDTE;
using PostSharp.HQ;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Creates (and registers) <see cref="BaseLanguageAdapter"/> implementations within Visual Studio.
    /// </summary>
    [Export( typeof(ILanguageAdapterFactory) )]
    internal class LanguageAdapterFactory : ILanguageAdapterFactory
    {
        /// <summary>
        /// Keyed by language GUID; only the C# adapter is ever added, so any other language looks
        /// up to nothing.
        /// </summary>
        private readonly Dictionary<Guid, BaseLanguageAdapter> languageAdapters = new Dictionary<Guid, BaseLanguageAdapter>();

        /// <summary>
        /// Supplied by MEF composition after construction, so it must not be used from the
        /// constructor.
        /// </summary>
        [Import]
        private IModelService modelService;        

        /// <summary>
        /// Initializes a new instance of the <see cref="LanguageAdapterFactory"/> class.
        /// </summary>
        public LanguageAdapterFactory()
        {
            BaseLanguageAdapter csharpLanguageAdapter = new CSharp.CSharpLanguageAdapter();
            // LanguageGuid is a string; new Guid throws on a malformed value, which would fail
            // construction of the export.
            this.languageAdapters.Add(new Guid(csharpLanguageAdapter.LanguageGuid), csharpLanguageAdapter );
        }

        /// <summary>
        /// Gets the <see cref="BaseLanguageAdapter"/> given the unique identifier of the language.
        /// </summary>
        /// <param name="languageGuid">The language unique identifier.</param>
        public ILanguageAdapter GetLanguageAdapter(Guid languageGuid)
        {
            BaseLanguageAdapter adapter;
            if (!this.languageAdapters.TryGetValue(languageGuid, out adapter))
                TraceUtility.TraceWarning("No adapter registered for language '{0}'.", languageGuid);

            // When no adapter is registered, TryGetValue leaves adapter null, so callers get null
            // after the warning.
            return adapter;
        }

        /// <summary>
        /// Gets applicable language adapter for the given declaration.
        /// </summary>
        /// <param name="declaration">The <see cref="DeclarationInfo"/>.</param>
        public ILanguageAdapter GetLanguageAdapter(DeclarationInfo declaration)
        {
            Project project = this.modelService.FindProject(declaration);

            if (project == null)
                return null;

            ILanguageAdapter adapter = null;
            try
            {
                // Reading CodeModel.Language goes through COM and can throw for projects that
                // expose no code model.
                adapter = this.GetLanguageAdapter(new Guid(project.CodeModel.Language));
            }
            catch (COMException)
            {
                // The trace itself reads project.FullName over COM, which may throw as well; any
                // failure here is swallowed so the null result still comes back.
                try
                {
                    TraceUtility.TraceWarning("Cannot get project.CodeModel.Language for '{0}'.", project.FullName);
                }
                catch
                {
                }

                return null;
            }

            return adapter;
        }
    }
}
