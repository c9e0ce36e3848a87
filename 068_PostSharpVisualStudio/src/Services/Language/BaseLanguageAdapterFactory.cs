/*
 * Classifies Visual Studio projects and document captions by file extension for a language
 * adapter. Concrete subclasses supply the adapters and the extension tables. FormatProjectKind and
 * IsProjectSupported both read the project's unique name, check it with IsValidPath, then look up
 * its extension in SupportedProjectFileExtensions. FormatProjectKind then falls back to a fixed
 * table of kind strings and finally to the raw kind. Captions are matched by suffix against
 * SupportedSourceCodeFileExtensions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using EnvDTE;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    public abstract class BaseLanguageAdapterFactory : ILanguageAdapterFactory
    {
        /// <summary>
        /// Maps project kind strings to display labels. FormatProjectKind consults it only after
        /// the extension lookup misses.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> unsupportedProjectKinds =
            new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", "VC++" },
                {"{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", "Solution Folder" }
            }.ToImmutableDictionary();

        public abstract ILanguageAdapter DefaultLanguageAdapter { get; }
        /// <summary>
        /// Keys are extensions as Path.GetExtension returns them, leading dot included. Values are
        /// the labels FormatProjectKind returns.
        /// </summary>
        protected abstract ImmutableDictionary<string, string> SupportedProjectFileExtensions { get; }
        protected abstract ImmutableArray<string> SupportedSourceCodeFileExtensions { get; }
        /// <summary>
        /// True when the name has none of the invalid path characters. It is checked before each
        /// Path.GetExtension call here, so the lookups only see names that call accepts.
        /// </summary>
        private bool IsValidPath(string fileName) => fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;


        public abstract ILanguageAdapter GetLanguageAdapter(Guid languageGuid);

        public abstract ILanguageAdapter GetLanguageAdapter(DeclarationInfo declaration);
        

        /// <summary>
        /// Resolution order is extension label, then kind-table label, then raw kind, then
        /// "unknown". If a unique name's extension is a key, its label wins even when the kind is
        /// also in the kind table.
        /// </summary>
        public string FormatProjectKind(Project project)
        {
            var uniqueName = project.GetUniqueNameSafe();
            var kind = project.GetKindSafe();

            if (uniqueName != null)
            {
                string normalizedKind;

                if (this.IsValidPath(uniqueName) &&
                    this.SupportedProjectFileExtensions.TryGetValue(Path.GetExtension(uniqueName), out normalizedKind))
                {
                    return normalizedKind;
                }

                // Only reached when the unique name is known; a null kind skips the lookup,
                // which would otherwise throw.
                if (kind != null && unsupportedProjectKinds.TryGetValue(kind, out normalizedKind))
                {
                    return normalizedKind;
                }
            }

            // Reached when the unique name is null, contains invalid characters, or matched
            // neither table.
            return kind ?? "unknown";
        }

        public bool IsProjectSupported(Project project)
        {            
            try
            {
                var uniqueName = project.GetUniqueNameSafe();
				if (uniqueName == null)
                {
                    TraceUtility.TraceWarning($"{nameof(this.IsProjectSupported)}: UniqueName is null");
                    return false;
                }

                if (!this.IsValidPath(uniqueName))
                {
                    return false;
                }

                // Only the extension decides support here; unlike FormatProjectKind, the project
                // kind is never consulted.
                return this.SupportedProjectFileExtensions.ContainsKey(Path.GetExtension(uniqueName));
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Some projects (e.g. test projects) throw a COM exception when project.UniqueName is called.
                TraceUtility.TraceWarning(
                    $"{nameof(this.IsProjectSupported)}: Cannot retrieve UniqueName of a project - not supported.");
                return false;
            }
        }

        public bool IsSourceCodeFileCaptionSupported(string caption)
        {
            // DTE item names containing a document can have an asterisk (*) when modified.
            caption = caption.TrimEnd('*');
            // This is a case-insensitive suffix match, and TrimEnd strips every trailing asterisk.
            // So "Program.CS**" becomes "Program.CS" and matches an entry ".cs". A null caption
            // throws at TrimEnd.
            return this.SupportedSourceCodeFileExtensions.Any(x => caption.EndsWith(x, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
