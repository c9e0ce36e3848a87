/*
 * Picks the PostSharp version to use for a project: the version the project already references if
 * it meets the target package's minimum, otherwise the highest qualifying version referenced
 * anywhere in the solution, or null when none qualifies. The solution service is obtained once in
 * the constructor and read on each lookup. Projects whose full name is missing or not a usable
 * path are skipped during the solution-wide scan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;
using EnvDTE;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Export(typeof(PostSharpVersionResolver))]
    [Immutable]
    internal sealed class PostSharpVersionResolver
    {
        [Reference]
        private readonly IVsSolution solution;

        [ImportingConstructor]
        public PostSharpVersionResolver( SVsServiceProvider serviceProvider )
        {
            this.solution = (IVsSolution) ServiceProviderHelper.GetServiceChecked( serviceProvider, typeof(SVsSolution) );
        }

        public Version ResolveVersion( DependencySpec targetPackage, Project project )
        {

            var projectVersion = project.GetMatchingLibraryReferenceVersion( PackageSpec.PostSharp30Package );
            
            // A reference older than the minimum is treated as absent so the solution-wide search
            // below runs; e.g. project 3.0 with minimum 3.1 falls through.
            if ( projectVersion != null && projectVersion < targetPackage.MinVersion )
            {
                TraceUtility.TraceInformation("PostSharp {0} found, but it older than required version {1}", projectVersion, targetPackage.MinVersion);
                projectVersion = null;
            }

            if ( projectVersion == null ) {
                // Max over an empty filtered set yields null rather than throwing, since Version
                // is a reference type; e.g. solution {2.1, 3.1, 4.0} with minimum 3.1 gives 4.0.
                projectVersion = this.GetVersionsInSolution().Where( v => targetPackage.MinVersion <= v ).Max();
                if ( projectVersion != null )
                {
                    TraceUtility.TraceInformation("PostSharp {0} found in solution", projectVersion);
                }
                else
                {
                    TraceUtility.TraceInformation("No PostSharp version found in solution");
                }

            }        

            return projectVersion;
        }

        [DispatchedMethod]
        private HashSet<Version> GetVersionsInSolution()
        {
            TraceUtility.TraceInformation("Retrieving PostSharp versions from solution");

            // A set, so projects sharing the same version add it only once.
            var hashSet = new HashSet<Version>();

            foreach ( var projectHierarchy in solution.GetAllProjects() ) {
                var project = projectHierarchy.ToDteProject();

                if (IsValidProject(project))
                {
                    var postSharpVersion = project.GetMatchingLibraryReferenceVersion(PackageSpec.PostSharp30Package);
                    if (postSharpVersion != null) {
                        TraceUtility.TraceInformation("PostSharp {0} found in {1}", postSharpVersion, project.GetFullNameSafe() ?? "<unknown name>");
                        hashSet.Add(postSharpVersion);
                    }
                }
            }
            return hashSet;
        }

        private static bool IsValidProject(Project project)
        {
            if (project == null)
            {
                return false;
            }

            var fullName = project.GetFullNameSafe();
            // Rejects null or empty names and names containing characters that are invalid in a
            // path.
            return !String.IsNullOrEmpty(fullName) && fullName.IndexOfAny(System.IO.Path.GetInvalidPathChars()) == -1;
        }
    }
}
