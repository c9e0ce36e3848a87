/*
 * Chooses which version of the "PostSharp" package a project should use. The project's own
 * matching reference wins if it meets the target's minimum. Otherwise the highest qualifying
 * version referenced anywhere in the solution is used. The solution service is fetched once in the
 * constructor and is used only to list projects for that search. Null means no project offers a
 * version at or above the minimum.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.HQ;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace PostSharp.VisualStudio.Services.NuGet
{
    [Export(typeof(PostSharpVersionResolver))]
    [Immutable]
    internal sealed class PostSharpVersionResolver
    {
        [Reference] private readonly IVsSolution solution;

        [ImportingConstructor]
        protected PostSharpVersionResolver(SVsServiceProvider serviceProvider)
        {
            this.solution = (IVsSolution)serviceProvider.GetServiceChecked(typeof(SVsSolution));
        }

        /// <summary>
        /// Resolves a version of the "PostSharp" package to use in the project.
        /// </summary>
        public Version ResolveVersion(DependencySpec targetPackage, Project project)
        {
            Version version;

            version = project.GetMatchingLibraryReference(PackageSpec.PostSharp30Package);

            // A referenced version below the minimum is dropped so the solution-wide search runs:
            // with 4.2 referenced and a minimum of 4.3, version becomes null.
            if (version != null && version < targetPackage.MinVersion)
            {
                TraceUtility.TraceInformation("PostSharp {0} found, but it older than required version {1}", version, targetPackage.MinVersion);
                version = null;
            }

            if (version == null)
            {
                HashSet<Version> versionsInSolution = this.GetVersionsInSolution();
                // With solution versions {4.1, 4.3, 5.0} and a minimum of 4.3, this yields 5.0. If
                // none qualify, Max over an empty sequence of a reference type returns null rather
                // than throwing.
                version = versionsInSolution.Where(v => targetPackage.MinVersion <= v).Max();

                if (version != null)
                    TraceUtility.TraceInformation("PostSharp {0} found in solution", version);
                else
                    TraceUtility.TraceInformation("No PostSharp version found in solution");
            }

            return version;
        }

        private HashSet<System.Version> GetVersionsInSolution()
        {
            TraceUtility.TraceInformation("Retrieving PostSharp versions from solution");

            // A set, so a version referenced by several projects is counted once.
            HashSet<Version> versions = new HashSet<Version>();

            // Only entries that convert to a DTE project and pass IsValidProject are inspected.
            foreach (var dteProject in this.solution.GetAllProjects().Select(p => p.ToDteProject()).Where(IsValidProject))
            {
                Version version = dteProject.GetMatchingLibraryReference(PackageSpec.PostSharp30Package);
                if (version != null)
                {
                    TraceUtility.TraceInformation("PostSharp {0} found in {1}", version, dteProject.GetFullNameSafe() ?? "<unknown name>");
                    versions.Add(version);
                }
            }

            return versions;
        }

        private static bool IsValidProject(Project project)
        {
            if (project == null)
            {
                return false;
            }
            string fullName = project.GetFullNameSafe();
            // Projects whose full name is empty or contains characters invalid in a path are
            // skipped before their references are read.
            return !string.IsNullOrEmpty(fullName) && fullName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }
    }
}
