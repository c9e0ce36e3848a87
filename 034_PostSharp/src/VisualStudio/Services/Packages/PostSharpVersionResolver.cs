/*
 * Picks which PostSharp version a project should use for a required package. The project's own
 * PostSharp reference wins if it meets the package's minimum version. Otherwise the newest
 * qualifying version referenced by any valid project in the solution is returned, or null if none
 * qualifies. The solution-wide scan waits for the imported solution service before it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Packages
{
    [ThreadAffine]
    internal sealed partial class PostSharpVersionResolver 
    {
        [Import]
        private AsyncRef<IVsSolution> solution { get; set; }

        public async Task<Version> ResolveVersionAsync(
            DependencySpec targetPackage,
            PsProjectInfo project,
            CancellationToken cancellationToken)
        {
            // The solution service must be available before GetVersionsInSolution reads its Value.
            await this.solution.WhenAvailableAsync(cancellationToken);

            // Check the installed PostSharp version if any.
            var postSharpVersionInSolution = project.DteProject.GetMatchingLibraryReferenceVersion(DependencySpec.PostSharpLibrary);

            // A reference below the minimum is treated as absent. For example, a reference to 4.2
            // with MinVersion 5.0 falls through to the solution scan.
            if (postSharpVersionInSolution != null && postSharpVersionInSolution < targetPackage.MinVersion)
            {
                TraceUtility.TraceInformation(
                    "PostSharp {0} found, but it older than required version {1}",
                    postSharpVersionInSolution,
                    targetPackage.MinVersion);
                postSharpVersionInSolution = null;
            }

            if (postSharpVersionInSolution == null)
            {
                // Solution versions {4.3, 6.0, 6.1} with MinVersion 5.0 give 6.1. If nothing
                // qualifies, Max over the empty set of Version objects returns null.
                postSharpVersionInSolution = this.GetVersionsInSolution()
                    .Where(v => targetPackage.MinVersion <= v)
                    .Max();

                if (postSharpVersionInSolution != null)
                {
                    TraceUtility.TraceInformation(
                        "PostSharp {0} found in solution",
                        postSharpVersionInSolution);
                }
                else
                {
                    TraceUtility.TraceInformation("No PostSharp version found in solution");
                }
            }

            return postSharpVersionInSolution;
        }

        /// <summary>
        /// Memoize caches the returned set, so later resolutions reuse the first scan and do not
        /// see references added afterwards.
        /// </summary>
        [Memoize]
        private HashSet<Version> GetVersionsInSolution()
        {
            TraceUtility.TraceInformation("Retrieving PostSharp versions from solution");
            var versions = new HashSet<Version>();
            foreach (IVsHierarchy hierarchy in this.solution.Value.GetAllProjects())
            {
                Project project = hierarchy.ToDteProject();

                if (IsValidProject(project))
                {
                    Version v = project.GetMatchingLibraryReferenceVersion(DependencySpec.PostSharpLibrary);

                    if (v != null)
                    {
                        TraceUtility.TraceInformation(
                            "PostSharp {0} found in {1}",
                            v,
                            project.GetFullNameSafe() ?? "<unknown name>");
                        versions.Add(v);
                    }
                }
            }

            return versions;
        }

        /// <summary>
        /// Keeps only non-null projects whose full name is non-empty and contains no invalid path
        /// characters.
        /// </summary>
        static bool IsValidProject(Project project)
        {
            if (project == null) return false;

            string name = project.GetFullNameSafe();
            return (!string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidPathChars()) == -1);
        }
    }
}
