/*
 * Resolves a Visual Studio hierarchy to its DTE project and checks that the project sits in a
 * solution and is supported. It then gathers the projects that import it and looks each one up in
 * the project table through GetProjectInfos, which returns either an entry for every project or
 * none at all.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    internal static class QuickActionContextFactoryHelpers
    {
        public static bool TryGetProjectInfo( [Required] IVsHierarchy hierarchy, IQuickActionContextProjectTable projectTable, out ProjectInfo projectInfo )
        {
            Project project = hierarchy.ToDteProject();

            Solution solution = project?.DTE?.Solution;

            // The null-conditional chain leaves solution null when the hierarchy has no DTE
            // project, the project has no DTE, or there is no solution.
            if ( solution == null )
            {
                Trace.TraceInformation( "Project is not in solution." );
                projectInfo = null;
                return false;
            }

            if ( !project.IsProjectSupported() )
            {
                Trace.TraceInformation( "Project is not supported." );
                projectInfo = null;
                return false;
            }

            var importingProjects =
                hierarchy.GetImportingProjects()
                         .ToDteProjects()
                         .ToImmutableList();

            var projects = GetProjectInfos( importingProjects, projectTable );

            projectInfo = new ProjectInfo( hierarchy, solution, importingProjects, projects );
            return true;
        }

        public static ImmutableList<QuickActionContextProjectInfo> GetProjectInfos( ImmutableList<Project> projects, IQuickActionContextProjectTable projectTable )
        {
            List<QuickActionContextProjectInfo> source = new List<QuickActionContextProjectInfo>( projects.Count );

            foreach ( Project project in projects )
            {
                QuickActionContextProjectInfo projectInfo = projectTable.GetQuickActionContextProjectInfo( project );

                // Stops at the first project the table cannot resolve, which makes the count check
                // below fail.
                if ( projectInfo == null )
                    break;

                source.Add( projectInfo );
            }

            // All-or-nothing: with three projects and the second unresolved, source holds one
            // entry, 1 != 3, so Empty is returned; an empty input also yields an empty list.
            return source.Count != projects.Count ? ImmutableList<QuickActionContextProjectInfo>.Empty : source.ToImmutableList();
        }
    }
}
