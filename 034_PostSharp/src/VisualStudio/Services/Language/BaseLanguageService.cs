/*
 * Decides which Visual Studio projects and editor captions the language supports, based on file
 * extensions that each subclass supplies. Subclasses provide a map from project file extension to
 * display name, plus a list of source file extension patterns. Both project checks read the
 * project's unique name as a path and look up its extension in that map. A static table maps two
 * project-kind GUID strings to display names, and only FormatProjectKind uses it, to label
 * projects that the extension map does not cover.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.SqlStorage;
using PostSharp.VisualStudio.Utils;
using Project = EnvDTE.Project;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Lazy;
using PostSharp.Patterns.Model;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code.Rewriting;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Storage;
using PostSharp.VisualStudio.SqlStorage.Services;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Base implementation of language-specific service.
    /// </summary>
    [Immutable]
    public abstract class BaseLanguageService : AsyncInitializedObject, ILanguageService
    {
        /// <summary>
        /// The comparer is case-insensitive, so the GUID strings match whatever letter case the
        /// project kind is reported in.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> unsupportedProjectKinds;

        static BaseLanguageService()
        {
            unsupportedProjectKinds = new Dictionary<string, string>
                (StringComparer.InvariantCultureIgnoreCase)
                {
                    { "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", "VC++" },
                    { "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", "Solution Folder" },
                }.ToImmutableDictionary();
        }

        public abstract ILanguageAdapter DefaultLanguageAdapter { get; }

        protected abstract ImmutableDictionary<string, string>
            SupportedProjectFileExtensions { get; }

        protected abstract ImmutableArray<string>
            SupportedSourceCodeFileExtensions { get; }

        public abstract ValueTask ApplyCodeRewritesAsync(
            IEnumerable<ICodeEnhancer> rewriters, CancellationToken cancellationToken);

        public abstract ILanguageAdapter GetLanguageAdapter(Guid languageGuid);

        public abstract ILanguageAdapter GetLanguageAdapter(DeclarationInfo declaration);

        public abstract ILanguageAdapter GetLanguageAdapter(PsProjectInfo project);

        /// <summary>
        /// Runs before Path.GetExtension, so unique names containing invalid path characters are
        /// rejected rather than parsed.
        /// </summary>
        private bool IsValidPath(string fileName)
        {
            return fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }

        /// <summary>
        /// Tries sources of a display name in order: the supported-extension map, then the
        /// unsupported-kind table, then the raw kind string, then "unknown". When the unique name
        /// is null, both tables are skipped.
        /// </summary>
        public string FormatProjectKind(Project project)
        {
            var projectFilePath = project.GetUniqueNameSafe();
            var projectKind = project.GetKindSafe();

            if (projectFilePath != null)
            {
                if (this.IsValidPath(projectFilePath)
                    && this.SupportedProjectFileExtensions.TryGetValue(
                        Path.GetExtension(projectFilePath), out var formattedProjectKind))
                {
                    return formattedProjectKind;
                }

                // Reached when the path is invalid or its extension is not supported, so a project
                // whose kind is in the table is labelled from the table.
                if (projectKind != null && unsupportedProjectKinds.TryGetValue(projectKind, out formattedProjectKind))
                {
                    return formattedProjectKind;
                }
            }

            return projectKind ?? "unknown";
        }

        /// <summary>
        /// Returns true only when the unique name is a valid path whose extension is a key of
        /// SupportedProjectFileExtensions. A null name, invalid characters or a COMException all
        /// give false.
        /// </summary>
        public bool IsProjectSupported(Project project)
        {
            try
            {
                var projectFilePath = project.GetUniqueNameSafe();

                if (projectFilePath == null)
                {
                    TraceUtility.TraceWarning("IsProjectSupported: UniqueName is null");
                    return false;
                }

                if (!this.IsValidPath(projectFilePath))
                {
                    return false;
                }

                // Whether ".CSPROJ" matches ".csproj" depends on the comparer of the dictionary
                // that the subclass supplies.
                return this.SupportedProjectFileExtensions.
                    ContainsKey(Path.GetExtension(projectFilePath));
            }
            catch (COMException)
            {
                // Cannot retrieve UniqueName of a project - not supported.
                TraceUtility.TraceWarning(
                    "IsProjectSupported: Cannot retrieve UniqueName of a project - not supported.");

                return false;
            }
        }

        /// <summary>
        /// For example, "Program.cs*" is trimmed to "Program.cs", and the pattern "*.cs" becomes
        /// ".cs". The caption then matches, since the suffix comparison ignores case.
        /// </summary>
        public bool IsSourceCodeFileCaptionSupported(string caption)
        {
            caption = caption.TrimEnd('*');

            return this.SupportedSourceCodeFileExtensions.Any(
                x => caption.EndsWith(x.TrimStart('*'), StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
