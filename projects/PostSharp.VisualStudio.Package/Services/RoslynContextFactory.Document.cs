using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services
{
    // The factory's lookup of the Roslyn document of an open document, which no copy of the factory holds: the
    // document of the workspace with the document's path; a file that several projects or target frameworks compile
    // is taken from the active target of the document's project, as the code parsing service does.
    internal partial class RoslynContextFactory
    {
        private Document GetRoslynDocument( PsDocumentInfo documentInfo )
        {
            var solution = this.workspace?.CurrentSolution;
            if ( solution == null )
            {
                TraceUtility.TraceInformation( "CurrentSolution not available." );
                return null;
            }

            var documentIds = solution.GetDocumentIdsWithFilePath( documentInfo.FileName );

            if ( documentIds.Length > 1 )
            {
                var activeTarget = documentInfo.Project?.ActiveProjectTarget;
                if ( activeTarget == null )
                {
                    TraceUtility.TraceInformation( "No active project target for document '{0}'.", documentInfo.FileName );
                    return null;
                }

                var activeDocumentId = documentIds.SingleOrDefault( id =>
                {
                    var project = solution.GetDocument( id )?.Project;

                    return project != null
                           && string.Compare( activeTarget.Project.FilePath, project.FilePath, StringComparison.OrdinalIgnoreCase ) == 0
                           && string.Compare( activeTarget.TargetFrameworkAlias, project.GetTargetFramework() ) == 0;
                } );

                return activeDocumentId == null ? null : solution.GetDocument( activeDocumentId );
            }

            return documentIds.Length == 0 ? null : solution.GetDocument( documentIds[0] );
        }
    }
}
