/*
 * Builds a document context from a Roslyn document by mapping each project that holds a file with
 * the same path to its project info, and reports whether a solution's file exists on disk. The
 * context pairs the document's own project with the distinct projects sharing the file, plus the
 * solution and language.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Language.CodeActions;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.VisualStudio.Services.Language
{
    public static class PsSolutionInfoExtensions
    {
        public static RoslynDocumentInfo GetRoslynDocumentContext( this PsSolutionInfo solution, Document document )
        {
            if ( document == null )
            {
                return null;
            }

            // A linked file has one document id per project, so ids in projects A, A and B give
            // the list [A, B].
            var projectIds = document.Project.Solution.GetDocumentIdsWithFilePath( document.FilePath )
                .Select( d => d.ProjectId )
                .Distinct()
                .ToList();
            
            if ( projectIds.Count == 0 )
            {
                return null;
            }

            // A null solution or a null target for the document's own project gives null here.
            PsProjectInfo project = solution?.ProjectTargetsByRoslynId[document.Project.Id]?.Project;

            if ( project == null )
            {
                return null;
            }

            // Targets mapped to null are dropped, and several targets of one project collapse into
            // one entry.
            List<PsProjectInfo> projectGraph = projectIds
                .Select( p => solution.ProjectTargetsByRoslynId[p] )
                .Where( t => t != null )
                .Select( t => t.Project )
                .Distinct()
                .ToList();
            
            if ( projectGraph.Count == 0 )
            {
                // There is a my implementation error / race condition somewhere in loading projects that prevents
                // gathering enough info for PostSharp assets to be built.

                return null;
            }

            return new RoslynDocumentInfo( document, project, projectGraph.ToImmutableList(), solution, project.Language );
        }
    }

    public static class RoslynSolutionExtensions
    {

        /// <summary>
        /// A solution counts as saved only when it has a file path and that file exists.
        /// </summary>
        public static bool IsSaved( this Solution solution )
        {
            if ( solution.FilePath == null )
            {
                return false;
            }
            else
            {
                return System.IO.File.Exists( solution.FilePath );
            }
        }
    }
}
