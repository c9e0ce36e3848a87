/*
 * Picks the PostSharp version to use for a project that needs a target package. It first reads the
 * project's own reference matching PackageSpec.PostSharp30Package and accepts it only if it is at
 * least the target's MinVersion. Otherwise it falls back to the highest qualifying version
 * referenced by any valid project in the solution. The solution service is fetched once at
 * construction and shared by later calls. Null means no qualifying version was found.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace PostSharp.VisualStudio.Services.Packages
{
    /// <summary>
    /// Determines the version of PostSharp given a version of various packages installed.
    /// </summary>
    [Export( typeof(PostSharpVersionResolver))]
    [Immutable]
    internal sealed class PostSharpVersionResolver
    {
        [Reference]
        private readonly IVsSolution solution;

        [ImportingConstructor]
        public PostSharpVersionResolver( SVsServiceProvider serviceProvider )
        {
            this.solution = (IVsSolution)ServiceProviderHelper.GetServiceChecked( serviceProvider, typeof(SVsSolution) );
        }
        
        /// <returns>Found version or <c>null</c> if not found.</returns>
        public Version ResolveVersion(DependencySpec targetPackage, Project project)
        {
            // The project's own reference takes priority over versions found elsewhere in the
            // solution.
            var version = project.GetMatchingLibraryReferenceVersion( PackageSpec.PostSharp30Package);
            if (version != null && version < targetPackage.MinVersion)
            {
                TraceUtility.TraceInformation( "PostSharp {0} found, but it older than required version {1}", version, targetPackage.MinVersion );
                // Discarding a too-old version lets the solution-wide fallback run instead of
                // returning it.
                version = null;
            }
            
            if (version == null)
            {
                // Max over an empty sequence of Version returns null rather than throwing. For
                // example, with solution versions 3.0.1 and 3.1.0 and a minimum of 3.1, the result
                // is 3.1.0.
                version = this.GetVersionsInSolution()
                                  .Where(v => targetPackage.MinVersion <= v)
                                  .Max();
                if (version != null)
                {
                    TraceUtility.TraceInformation( "PostSharp {0} found in solution", version );
                }
                else
                {
                    TraceUtility.TraceInformation( "No PostSharp version found in solution" );
                }
            }

            return version;
        }

        [Dispatched]
        private HashSet<Version> GetVersionsInSolution()
        {
            TraceUtility.TraceInformation("Retrieving PostSharp versions from solution");
            // A set keeps each version once even when several projects reference the same one.
            var versions = new HashSet<Version>();
            // A conversion may yield null, and IsValidProject filters out such projects.
            foreach (var project in this.solution.GetAllProjects().Select(p => p.ToDteProject()))
            {
                if (IsValidProject(project))
                {
                    var version = project.GetMatchingLibraryReferenceVersion(
                        PackageSpec.PostSharp30Package);
                    if (version != null)
                    {
                        TraceUtility.TraceInformation( "PostSharp {0} found in {1}", version, project.GetFullNameSafe() ?? "<unknown name>" );
                        versions.Add(version);
                    }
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

            var projectName = project.GetFullNameSafe();

            // Projects with empty names or names containing invalid path characters are skipped.
            return !string.IsNullOrEmpty(projectName) && (projectName.IndexOfAny(System.IO.Path.GetInvalidPathChars()) == -1);
        }
    }
}
