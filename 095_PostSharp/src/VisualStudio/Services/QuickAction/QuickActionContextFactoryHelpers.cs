/*
 * Resolves a Visual Studio hierarchy to its DTE project and solution, and gathers quick-action
 * info for the projects that GetImportingProjects returns for it. TryGetProjectInfo returns false
 * when no solution can be reached or the project is not supported. Otherwise it turns the
 * importing hierarchies into DTE projects, has GetProjectInfos look each one up in the project
 * table, and bundles the results into a ProjectInfo. The lookup is all-or-nothing: one missing
 * entry makes the whole list empty.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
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
            // Null propagation sends both a hierarchy with no DTE project and a project without a
            // DTE into the solution == null branch below.
            Project project = hierarchy.ToDteProject();
            Solution solution = project?.DTE?.Solution;
            if ( solution == null )
            {
                System.Diagnostics.Trace.TraceInformation( "Project is not in solution." );
                projectInfo = null;
                return false;
            }

            // Reaching this check means solution was non-null, so project is non-null too.
            if ( !project.IsProjectSupported() )
            {
                System.Diagnostics.Trace.TraceInformation( "Project is not supported." );
                projectInfo = null;
                return false;
            }

            ImmutableList<Project> importingProjects = hierarchy.GetImportingProjects().ToDteProjects().ToImmutableList();
            ImmutableList<QuickActionContextProjectInfo> projectInfos = GetProjectInfos( importingProjects, projectTable );
            // projectInfos can be empty even when importingProjects is not (see GetProjectInfos),
            // so callers cannot assume the two lists match in length.
            projectInfo = new ProjectInfo( hierarchy, solution, importingProjects, projectInfos );

            return true;
        }

        public static ImmutableList<QuickActionContextProjectInfo> GetProjectInfos( ImmutableList<Project> projects, IQuickActionContextProjectTable projectTable )
        {
            List<QuickActionContextProjectInfo> projectInfos = new List<QuickActionContextProjectInfo>( projects.Count );
            foreach ( Project project in projects )
            {
                QuickActionContextProjectInfo projectInfo = projectTable.GetQuickActionContextProjectInfo( project );
                if ( projectInfo == null )
                {
                    // Stops at the first project the table does not know, so the remaining
                    // projects are never looked up.
                    break;
                }
                else
                {
                    projectInfos.Add( projectInfo );
                }
            }

            // With three projects where the second lookup returns null, only one entry is
            // collected, 1 != 3, and an empty list is returned. An empty input gives an empty list
            // either way.
            if ( projectInfos.Count != projects.Count )
                return ImmutableList<QuickActionContextProjectInfo>.Empty;
            else
                return projectInfos.ToImmutableList();
        }
    }
}
